using System.Threading;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

namespace Qualefen.BootstrapperApplication
{
	/// <summary>
	/// Base of the installer front ends that the installer engine loads: its title is read from the engine's
	/// string variable named by <see cref="TitleProperty"/>, and it runs the engine's detect, plan and apply
	/// steps for the action the engine was started with.
	/// </summary>
	public class Bootstrapper : Microsoft.Tools.WindowsInstallerXml.Bootstrapper.BootstrapperApplication
	{
		private readonly ManualResetEvent m_finished = new ManualResetEvent(false);
		private int m_status;

		/// <summary>Name of the engine variable that holds the installer's title.</summary>
		public string TitleProperty { get; protected set; }

		/// <summary>The installer's title, or null where the engine has no such variable.</summary>
		public string Title
		{
			get
			{
				return TitleProperty != null && Engine.StringVariables.Contains(TitleProperty)
					? Engine.StringVariables[TitleProperty]
					: null;
			}
		}

		protected override void Run()
		{
			Engine.Log(LogLevel.Standard, "Running " + Title);
			DetectComplete += (sender, e) => Step(e.Status, () => Engine.Plan(Command.Action));
			PlanComplete += (sender, e) => Step(e.Status, () => Engine.Apply(System.IntPtr.Zero));
			ApplyComplete += (sender, e) => Step(e.Status, null);
			Engine.Detect();
			m_finished.WaitOne();
			Engine.Quit(m_status);
		}

		private void Step(int status, System.Action next)
		{
			m_status = status;
			if (status >= 0 && next != null)
				next();
			else
				m_finished.Set();
		}
	}
}
