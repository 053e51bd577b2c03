/*
 * Chooses the engine by rules mode, testing ISO before RINA and falling back to MELVENIX. It then
 * attaches the ISO 12215-3 material checks to the result in every mode.
 */
namespace EvvoVo.Core.Engine
{
    public static class ScantlingEngine
    {
        /// <summary>Rules-mode dispatch: RINA / ISO → their engines; otherwise MELVENIX.</summary>
        public static ProjectResult Run(Domain.Project project)
        {
            ProjectResult r;
            if (project.IsIso) r = IsoEngine.RunProject(project);
            else if (project.IsRina) r = RinaEngine.RunProject(project);
            else r = MelvenixEngine.RunProject(project);
            r.MaterialChecks = Iso12215p3.Check(project);
            return r;
        }
    }
}
