/*
 * Process-wide Ninject kernel holder, created on first access to Instance and loaded with this
 * assembly's Module bindings.
 */
using Ninject;

namespace DesktopApplication.FirmwareUpgrade.Dialog.IoC
{
    public class Container
    {
        public IKernel Kernel { get; set; }
        private static readonly object r_syncRoot= new object();
        /// <summary>
        /// volatile makes other threads see the instance only after it is fully constructed; the
        /// second null check inside the lock stops two racing threads from each building a kernel.
        /// </summary>
        private static volatile Container s_instance;

        private Container()
        {
            this.Kernel = new StandardKernel();
            this.Kernel.Load(new Module());
        }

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
