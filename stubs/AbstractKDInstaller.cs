// Stand-in for the installer host: the base class of every install plug-in.
namespace Kingdee.BOS.Install.Core
{
    public abstract class AbstractKDInstaller
    {
        public Context Context { get; set; }

        public virtual void OnPreInstall(object sender, AbstractKDInstaller installer)
        {
        }

        public virtual void OnPostInstall(object sender, AbstractKDInstaller installer)
        {
        }
    }
}
