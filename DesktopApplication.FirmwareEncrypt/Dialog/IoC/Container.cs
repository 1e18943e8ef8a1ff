/*
 * Process-wide holder of a Ninject kernel. The first read of Instance builds a StandardKernel
 * loaded with Module, using double-checked locking on r_syncRoot so that concurrent first reads
 * still create only one Container; volatile makes the published instance visible to other threads.
 */
using System.Reflection;
using Ninject;

namespace DesktopApplication.FirmwareEncrypt.Dialog.IoC
{
    public class Container
    {
        public IKernel Kernel { get; set; }

        private Container()
        {
            Kernel = new StandardKernel();
            Kernel.Load( new Module() );
        }

        private static volatile Container s_instance;
        private static readonly object r_syncRoot = new object();

        public static Container Instance
        {
            get
            {
                if ( s_instance == null )
                {
                    lock ( r_syncRoot )
                    {
                        if ( s_instance == null )
                        {
                            s_instance = new Container();
                        }
                    }
                }
                return s_instance;
            }
        }
    }
}
