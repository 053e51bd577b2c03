/*
 * Declares a contract for a view with two methods, each taking a Project.
 */
using EvvoVo.Core.Domain;

namespace EvvoVo.Wpf;

public interface IProjectView
{
    void Bind(Project p);
    void Commit(Project p);
}
