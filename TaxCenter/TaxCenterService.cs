namespace com.bratanix
{
    using System.ServiceProcess;

    /// <summary>
    /// The TaxCenter service: its start and stop run the polling of MainLogic.
    /// </summary>
    public class TaxCenterService : ServiceBase
    {
        public TaxCenterService()
        {
            this.ServiceName = "TaxCenter";
        }

        protected override void OnStart(string[] args)
        {
            MainLogic.Start();
        }

        protected override void OnStop()
        {
            MainLogic.Stop();
        }

        static void Main()
        {
            ServiceBase.Run(new TaxCenterService());
        }
    }
}
