// Stand-in for Prism 6's Prism.Modularity.IModule (Prism is not served here): only the member
// that the modules implement.
namespace Prism.Modularity
{
    /// <summary>
    /// A module of the shell; the host calls Initialize once after composing it.
    /// </summary>
    public interface IModule
    {
        void Initialize();
    }
}
