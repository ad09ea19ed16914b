using System.ServiceProcess;

namespace Jalvivik.ControlCenterSrv
{
    /// <summary>
    /// Derives from ServiceBase directly, without the CommonServiceBase hooks, so its handlers do
    /// nothing.
    /// </summary>
    public class Service : ServiceBase
    {
        private System.ComponentModel.IContainer components;

        /// <summary>
        /// InitializeComponent sets ServiceName to CNTLCTRS_SRV_NAME, the same name
        /// _listenOnStopRequests uses to build its stop event name.
        /// </summary>
        public Service()
        {
            InitializeComponent();
        }

        protected override void OnStart(string[] args)
        {

        }

        protected override void OnStop()
        {

        }

        protected override void OnPause()
        {

        }

        protected override void OnContinue()
        {

        }

        /// <summary>
        /// ServiceBase returns true here, which accepts the power event.
        /// </summary>
        protected override bool OnPowerEvent(PowerBroadcastStatus powerStatus)
        {
            return base.OnPowerEvent(powerStatus);
        }



        protected override void OnSessionChange(SessionChangeDescription changeDescription)
        {
            base.OnSessionChange(changeDescription);
        }

        protected override void OnShutdown()
        {

        }

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            // components is disposed only on explicit disposal, not when called from a finalizer.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.ServiceName = Common.GlobalVar.CNTLCTRS_SRV_NAME;
        }

        #endregion
    }
}
