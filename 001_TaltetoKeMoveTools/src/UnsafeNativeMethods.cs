/**
 * Description:
 *   Defines the top level classes that provide access to the underlying
 *   native methods using PINVOKE.
 */

using System;
using System.Runtime.InteropServices;

namespace Talteto.KeMove.Tools
{
	/**
	 * <summary>
	 * Native functionality for AV module access provided by Talteto++ avmodule.dll.
	 * </summary>
	 */
	internal static class UnsafeNativeMethods
	{
		/**
		 * <summary>
		 * Collect available AV modules.
		 * </summary>
		 * <returns>
		 * The amount of AV modules collected.
		 * </returns>
		 */
		[DllImport("Talteto++avmodule.dll", EntryPoint = "AvCollect")]
		public static extern UInt32 AvCollect();

		/**
		 * <summary>
		 * Get AV module data.
		 * </summary>
		 * <param name="index">
		 * The index of the AV module from AvCollect().
		 * </param>
		 * <param name="local">
		 * Access type, local or remote.
		 * </param>
		 * <param name="mac">
		 * The EUI-48 of the AV module NIC.
		 * </param>
		 * <param name="nic">
		 * The EUI-48 of the local NIC if accessed locally.
		 * </param>
		 * <param name="version">
		 * The version of the module firmware.
		 * </param>
		 * <param name="manufacturing">
		 * The version of the module hardware.
		 * </param>
		 * <returns>
		 * <list type="table">
		 * <listheader>
		 * <term>Code</term>
		 * <description>Description</description>
		 * </listheader>
		 * <item>
		 * <term><c>EOK</c></term>
		 * <description>This is no error.</description>
		 * </item>
		 * <item>
		 * <term><c>EFAULT</c></term>
		 * <description>
		 * The given AV module index is outside the index range.
		 * </description>
		 * </item>
		 * </list>
		 * </returns>
		 */
		[DllImport("Talteto++avmodule.dll", EntryPoint = "AvGetModule")]
		public static extern Int32 AvGetModule(UInt32 index, ref Int32 local, ref IntPtr mac, ref IntPtr nic, ref IntPtr version, ref IntPtr manufacturing);

		/**
		 * <summary>
		 * Set NMK on AV module if it's in local access.
		 * </summary>
		 * <param name="mac">
		 * The EUI-48 of the AV module NIC.
		 * </param>
		 * <param name="key">
		 * The NMK to be set, a byte array not bigger than 16 bytes.
		 * </param>
		 * <returns>
		 * <list type="table">
		 * <listheader>
		 * <term>Code</term>
		 * <description>Description</description>
		 * </listheader>
		 * <item>
		 * <term><c>EOK</c></term>
		 * <description>The command is sent to the AV module NIC.</description>
		 * </item>
		 * <item>
		 * <term><c>ENODEV</c></term>
		 * <description>
		 * There's no PCAP/NPcap NIC with the given EUI-48.
		 * </description>
		 * </item>
		 * </list>
		 * </returns>
		 */
		[DllImport("Talteto++avmodule.dll", EntryPoint = "AvSetLocalNmk")]
		public static extern Int32 AvSetLocalNmk(byte[] mac, byte[] key);

		/**
		 * <summary>
		 * Set NMK on AV module if it's in local access.
		 * </summary>
		 * <param name="mac">
		 * The EUI-48 of the AV module NIC.
		 * </param>
		 * <param name="pszPassword">
		 * The zero terminated password from which the NMK will be derived.
		 * </param>
		 * <returns>
		 * <list type="table">
		 * <listheader>
		 * <term>Code</term>
		 * <description>Description</description>
		 * </listheader>
		 * <item>
		 * <term><c>EOK</c></term>
		 * <description>The command is sent to the AV module NIC.</description>
		 * </item>
		 * <item>
		 * <term><c>ENODEV</c></term>
		 * <description>
		 * There's no PCAP/NPCAP NIC with the given EUI-48.
		 * </description>
		 * </item>
		 * </list>
		 * </returns>
		 */
		[DllImport("Talteto++avmodule.dll", EntryPoint = "AvSetLocalNmkFromPassword")]
		public static extern Int32 AvSetLocalNmkFromPassword(byte[] mac, byte[] pszPassword);

		/**
		 * <summary>
		 * Returns a constant error message for given KeMove API error code.
		 * </summary>
		 * <param name="rc">
		 * The error code to get the message for.
		 * </param>
		 * <returns>
		 * A pointer to a zero terminated UTF8 error message.
		 * </returns>
		 */
		[DllImport("Talteto++avmodule.dll", EntryPoint = "AvErrorText")]
		public static extern IntPtr AvErrorText(int rc);

		/**
		 * <summary>
		 * Holds the error code of the successfully performed operation.
		 * </summary>
		 */
		public const int EOK = 0;
		/**
		 * <summary>
		 * Holds the error code of a failed operation.
		 * </summary>
		 * <remarks>
		 * ENODEV in C compiled for Windows is not visible in C#.
		 * </remarks>
		 */
		public const int ENODEV = 1;
		/**
		 * <summary>
		 * Holds the error code of a failed operation.
		 * </summary>
		 * <remarks>
		 * EFAULT in C compiled for Windows is not visible in C#.
		 * </remarks>
		 */
		public const int EFAULT = 2;

		/**
		 * <summary>
		 * Holds the size of an Ethernet MAC address.
		 * </summary>
		 */
		public const int ADDR_SIZE = 6;
	}
}
