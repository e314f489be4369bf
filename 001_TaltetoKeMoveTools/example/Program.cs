/**
 * Description:
 *   An example of the KeMove Tools: lists the AV modules, or sets the NMK of
 *   one of them from a password.
 */

using System;
using System.Net.NetworkInformation;

namespace Talteto.KeMove.Tools.Example
{
	/**
	 * <summary>
	 * Usage: <c>KeMoveExample.exe</c> lists the AV modules;
	 * <c>KeMoveExample.exe MAC password</c> sets the NMK of the module with
	 * that MAC (as listed, e.g. 000187AABB01).
	 * </summary>
	 */
	internal static class Program
	{
		private static void Main(string[] args)
		{
			using (AvModuleCollector collector = new AvModuleCollector())
			{
				AvModule target = null;
				foreach (AvModule module in collector.Collect())
				{
					if (args.Length < 2)
					{
						Console.WriteLine(module);
					}
					else if (module.MAC.Equals(PhysicalAddress.Parse(args[0])))
					{
						target = module;
					}
				}
				if (args.Length < 2)
				{
					return;
				}
				// A MAC that was not collected is handed to the driver as given; it answers.
				if (target == null)
				{
					target = new AvModule(true, PhysicalAddress.Parse(args[0]), null, null, null);
				}
				try
				{
					target.SetNmk(args[1]);
					Console.WriteLine("NMK set: " + target);
				}
				catch (Exception e)
				{
					Console.WriteLine(e.Message);
				}
			}
		}
	}
}
