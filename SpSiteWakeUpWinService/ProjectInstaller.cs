/*
 * Registers the SpSiteWakeUp Windows service when the assembly is installed.
 */
using System.Configuration.Install;
using System.ComponentModel;
using System.ServiceProcess;

namespace SpSiteWakeUpWinService
{
	[RunInstaller(true)]
	public class ProjectInstaller : Installer
	{
		private IContainer components = null;
		private ServiceProcessInstaller serviceProcessInstaller1;
		private ServiceInstaller serviceInstaller1;

		public ProjectInstaller()
		{
			InitializeComponent();
		}

		private void serviceProcessInstaller1_AfterInstall(object sender, InstallEventArgs e)
		{

		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// ServiceName must equal the name SiteWakeUpService gives itself; null credentials leave
		/// the run-as account to be supplied at install.
		/// </summary>
		private void InitializeComponent()
		{
			this.serviceProcessInstaller1 = new ServiceProcessInstaller();
			this.serviceInstaller1 = new ServiceInstaller();
			// 
			// serviceProcessInstaller1
			// 
			this.serviceProcessInstaller1.Password = null;
			this.serviceProcessInstaller1.Username = null;
			this.serviceProcessInstaller1.AfterInstall += new InstallEventHandler(this.serviceProcessInstaller1_AfterInstall);
			// 
			// serviceInstaller1
			// 
			this.serviceInstaller1.Description = "Sp Site Wake Up";
			this.serviceInstaller1.DisplayName = "SpSiteWakeUp";
			this.serviceInstaller1.ServiceName = "SpSiteWakeUp";
			// 
			// ProjectInstaller
			// 
			this.Installers.AddRange(new Installer[] {
			this.serviceProcessInstaller1,
			this.serviceInstaller1});
		}
	}
}
