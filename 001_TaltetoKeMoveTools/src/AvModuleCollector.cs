/**
 * Description:
 *   Defines the class AvModuleCollector and methods of this class.
 */

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Net.NetworkInformation;

namespace Talteto.KeMove.Tools
{
	/**
	 * <summary>
	 * Provides methods to collect available AV modules.
	 * </summary>
	 */
	public class AvModuleCollector : IDisposable
	{
		/**
		 * <summary>
		 * Collects available AV modules and returns them.
		 * </summary>
		 * <returns>
		 * An enumerable of AV modules.
		 * </returns>
		 * <exception cref="ObjectDisposedException">
		 * The collector object is disposed.
		 * </exception>
		 * <exception cref="ResultException">
		 * An internal error; the exception error code identifies the cause.
		 * </exception>
		 */
		public IEnumerable<AvModule> Collect()
		{
			// Collect also runs on the worker thread through OnDoWork, so disposing during a
			// collect makes the next call throw here.
			VerifyNotDisposed();

			// result value, array of AV modules
			List<AvModule> modules = new List<AvModule>();

			// get count of AV modules stored in internal result array
			uint count = UnsafeNativeMethods.AvCollect();

			// read AV module data from array
			for (uint index = 0; index < count; index++)
			{
				// The driver fills these out-parameters; the pointers refer to driver memory and
				// are copied into managed arrays at once.
				int local = 0;
				IntPtr mac = IntPtr.Zero;
				IntPtr nic = IntPtr.Zero;
				IntPtr version = IntPtr.Zero;
				IntPtr manufacturing = IntPtr.Zero;

				// The index must stay below the count from AvCollect; the driver answers EFAULT
				// otherwise.
				int rc = UnsafeNativeMethods.AvGetModule(index, ref local, ref mac, ref nic, ref version, ref manufacturing);
				if (rc == UnsafeNativeMethods.EOK)
				{
					byte[] macBytes = new byte[UnsafeNativeMethods.ADDR_SIZE];
					// ADDR_SIZE bytes (6) are copied from each pointer, so the driver must supply
					// both MAC and NIC addresses for every module.
					System.Runtime.InteropServices.Marshal.Copy(mac, macBytes, 0, macBytes.Length);

					byte[] nicBytes = new byte[UnsafeNativeMethods.ADDR_SIZE];
					System.Runtime.InteropServices.Marshal.Copy(nic, nicBytes, 0, nicBytes.Length);

					modules.Add(new AvModule(local != 0,
						new PhysicalAddress(macBytes), new PhysicalAddress(nicBytes),
						new AvString(version).ToString(),
						new AvString(manufacturing).ToString()));
				}
				else
				{
					// One failing index aborts the whole collect; modules already read are
					// discarded.
					throw new ResultException(rc);
				}
			}

			// The list is built completely before it is returned, so nothing is read lazily from
			// the driver once the loop ends.
			return modules;
		}

		/**
		 * <summary>
		 * Collects available AV modules asynchronously.
		 * </summary>
		 * <exception cref="ObjectDisposedException">
		 * The collector object is disposed.
		 * </exception>
		 * <exception cref="InvalidOperationException">
		 * Another asynchronous collect is pending.
		 * </exception>
		 * <remarks>
		 * This method is a specialized method for asynchronous collect
		 * operations. It permits the asynchronous execution of a
		 * <c>AvModuleCollector.Collect</c> call. An event handler that will be
		 * called later has to be defined to examine the result.
		 * </remarks>
		 */
		public void CollectAsync()
		{
			VerifyNotDisposed();

			if (worker == null)
			{
				worker = new BackgroundWorker();
			}
			// Only one collect may run on this collector at a time; the check comes before the
			// handlers are attached so a rejected call adds none.
			if (worker.IsBusy)
			{
				throw new InvalidOperationException(
					"Another asynchronous operation is still pending.");
			}

			// Both handlers remove themselves when they run, which keeps exactly one of each
			// attached per run on the reused worker.
			worker.DoWork += OnDoWork;
			worker.RunWorkerCompleted += OnWorkerCompleted;
			worker.RunWorkerAsync();
		}

		/**
		 * <summary>
		 * Occurs when an asynchronous operation is completed.
		 * </summary>
		 * <remarks>
		 * Subscribing to this event is required for processing the results of
		 * the asynchronous operations
		 * </remarks>
		 */
		public event RunWorkerCompletedEventHandler AsyncCompleted;

		/**
		 * <summary>
		 * Does the AvModuleCollector specific work in the background worker
		 * thread.
		 * </summary>
		 * <param name="sender">
		 * The object on whose thread the work is run.
		 * </param>
		 * <param name="args">
		 * A <c>DoWorkEventArgs</c> that contains
		 * <list type="bullet">
		 * <item>
		 * no argument since no arguments are required for the asynchronous
		 * operation,
		 * </item>
		 * <item>
		 * the result of the background task (transferred in
		 * <c>OnWorkerCompleted</c>).
		 * </item>
		 * </list>
		 * </param>
		 */
		private void OnDoWork(object sender, DoWorkEventArgs args)
		{
			// Removing the handler first lets the next CollectAsync attach it again; the list from
			// Collect becomes args.Result, and exceptions end up in args.Error.
			worker.DoWork -= OnDoWork;
			args.Result = Collect();
		}

		/**
		 * <summary>
		 * Sends the results of the asynchronous operation to the subscribed
		 * event handlers.
		 * </summary>
		 * <param name="sender">
		 * The object on whose thread the work is run.
		 * </param>
		 * <param name="args">
		 * A <c>RunWorkerCompletedEventArgs</c> that contains
		 * <list type="bullet">
		 * <item>
		 * possible errors that occurred and
		 * </item>
		 * <item>
		 * the result of the background task.
		 * </item>
		 * </list>
		 * </param>
		 */
		private void OnWorkerCompleted(object sender, RunWorkerCompletedEventArgs args)
		{
			// The handler removes itself before raising the event, so a subscriber may call
			// CollectAsync again from inside its handler.
			worker.RunWorkerCompleted -= OnWorkerCompleted;

			RunWorkerCompletedEventHandler handler = AsyncCompleted;
			if (handler != null) {
				// The sender passed is null, not this collector; subscribers must read everything
				// from args.
				handler(null, args);
			}
		}

		/**
		 * <summary>
		 * A background worker required for asynchronous operations.
		 * </summary>
		 */
		private BackgroundWorker worker;

		/**
		 * <summary>
		 * Free managed and unmanaged resources when GC runs in finalization.
		 * </summary>
		 */
		~AvModuleCollector()
		{
			// From the finalizer only the flag is set; the worker may already have been finalized.
			Dispose(false);
		}

		/**
		 * <summary>
		 * Free managed and unmanaged resources.
		 * </summary>
		 */
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/**
		 * <summary>
		 * Release managed and unmanaged resources.
		 * </summary>
		 * <param name="disposing">
		 * Whether to release managed and unmanaged resources, or unmanaged
		 * resources only.
		 * </param>
		 * <remarks>
		 * Dispose managed and unmanaged resources independently either from a
		 * manual <c>Dispose()</c> call or from the GC.
		 * <para>
		 * When an AV module collector performs an asynchronous operation it
		 * must be prevented from being disposed. Therefore, the client
		 * has to ensure that there is no pending operation before managed
		 * resources are disposed. This is guaranteed by the client, so no
		 * additional checks are performed in the class.
		 * </para>
		 * </remarks>
		 */
		private void Dispose(bool disposing)
		{
			if (disposed)
			{
				// do nothing
				return;
			}

			if (disposing)
			{
				// release managed resources
				if (worker != null)
				{
					// The worker exists only if CollectAsync has been called at least once.
					worker.Dispose();
				}
			}

			disposed = true;
		}

		/**
		 * <summary>
		 * Verifies that an object instance of the type AvModuleCollector has
		 * not been disposed.
		 * </summary>
		 * <remarks>
		 * No thread safety mechanisms are realized with this method. The
		 * application has to guarantee that an AvModuleCollector is not used
		 * while being disposed; if necessary the caller has to implement
		 * additional prevention mechanisms.
		 * </remarks>
		 */
		public void VerifyNotDisposed()
		{
			if (disposed)
			{
				throw new ObjectDisposedException(GetType().FullName, "The object is already disposed.");
			}
		}
		private bool disposed;
	}
}
