/*
 * Wraps a named troubleshooting action in a tap command guarded by an injected SingleTapEnforcer:
 * if TryEnter refuses, the tap is dropped without running the action; otherwise the action is
 * awaited and the enforcer released afterwards.
 */
using Syrivan.Smart.Common;
using System;
using System.Threading.Tasks;

namespace Syrivan.Smart.ViewModels
{
	public class ManageTroubleshootItemViewModel : ViewModelBase
	{
		private SingleTapEnforcer singleTapEnforcer;

		public string Name { get; }
		public string Description { get; }

		public Func<Task> Action { get; }

		public ManageTroubleshootItemViewModel(string name, string description, Func<Task> action, SingleTapEnforcer singleTapEnforcer)
		{
			Name = name;
			Description = description;
			Action = action;

			this.singleTapEnforcer = singleTapEnforcer;
		}

		public Xamarin.Forms.Command TapCommand
		{
			get
			{
				// A new Command is created on each get.
				return new Xamarin.Forms.Command(async () => {
					if (!singleTapEnforcer.TryEnter())
						return;

					try
					{
						await Action();
					}
					finally
					{
						// Leave is reached whether the action completes or throws, so the
						// enforcer is always released.
						singleTapEnforcer.Leave();
					}
				});
			}
		}
	}
}
