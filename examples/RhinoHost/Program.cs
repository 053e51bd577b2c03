// The shortest host for the CyroNia plug-in: it does Rhino's part and no more — the Eto application,
// a document, the plug-in object and its load — prints what the plug-in says, and exits 0 when it
// loaded, 1 when it refused. It raises no Idle: nothing runs after the load.
using CyroNia;
using Rhino;
using Rhino.PlugIns;

new Eto.Forms.Application();
RhinoDoc.Create(null);

var plugIn = new CyroNiaPlugin();
LoadReturnCode rc = plugIn.Load(out string error);
if (!string.IsNullOrEmpty(error)) RhinoApp.WriteLine(error);
RhinoApp.WriteLine("CyroNia: " + (rc == LoadReturnCode.Success ? "loaded." : "not loaded."));
return rc == LoadReturnCode.Success ? 0 : 1;
