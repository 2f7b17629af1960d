using Castle.Windsor;
using Castle.Windsor.Installer;

namespace Mimerex.API.Setting
{
    /// <summary>
    /// Start and end of the library: the hosting application sets CurrentContainer (with its own
    /// installers), then Init adds the library's installers to it.
    /// </summary>
    public static class LibraryLifecycle
    {
        public static IWindsorContainer CurrentContainer { get; set; }

        public static bool IsInitialized { get; private set; }

        public static void Init()
        {
            if (CurrentContainer == null)
            {
                CurrentContainer = new WindsorContainer();
            }
            CurrentContainer.Install(FromAssembly.Instance(typeof(LibraryLifecycle).Assembly));
            IsInitialized = true;
        }

        public static void DisposeLibrary()
        {
            CurrentContainer?.Dispose();
            CurrentContainer = null;
            IsInitialized = false;
        }
    }
}
