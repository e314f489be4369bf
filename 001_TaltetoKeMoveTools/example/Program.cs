/**
 * Description:
 *   An example of the KeMove Tools: lists the AV modules, or sets the NMK of
 *   one of them from a password.
 */

using System;
using System.Collections.Generic;
using System.Linq;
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
				IEnumerable<AvModule> modules = collector.Collect();
				if (args.Length < 2)
				{
					foreach (AvModule module in modules)
					{
						Console.WriteLine(module);
					}
					return;
				}
				PhysicalAddress mac = PhysicalAddress.Parse(args[0]);
				// A MAC that was not collected is handed to the driver as given; it answers.
				AvModule target = modules.FirstOrDefault(module => module.MAC.Equals(mac))
					?? new AvModule(true, mac, null, null, null);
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
