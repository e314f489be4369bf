/**
 * Description:
 *   Contains the definition of the class AvModule and methods that can be
 *   invoked on AV modules.
 */

using System;
using System.ComponentModel;
using System.Net.NetworkInformation;
using System.Text;

namespace Talteto.KeMove.Tools
{
	/**
	 * <summary>
	 * This class represents an AV module and implements the relevant methods.
	 * (Audio/Video)
	 * </summary>
	 * <remarks>
	 * KeMove provides the classes AvModule, AvModuleCollector and AvString to
	 * perform access to AV modules. The class AvModule implements the
	 * definition of an individual AV module, class AvModuleCollector
	 * collects the existing modules, the class AvString defines the format
	 * used to exchange text data.
	 * </remarks>
	 */
	public class AvModule : IDisposable
	{
		/**
		 * <summary>
		 * Returns whether the AV module is in local access.
		 * </summary>
		 * <remarks>
		 * In local access, the module is accessible using an Ethernet NIC
		 * (Network Interface Card) and connected to the local Ethernet,
		 * otherwise the module is not locally accessible.
		 * </remarks>
		 */
		public bool? Local { get; private set; }
		/**
		 * <summary>
		 * Returns the EUI-48 (Extended Unique Identifier) of the AV module.
		 * </summary>
		 */
		public PhysicalAddress MAC { get; private set; }
		/**
		 * <summary>
		 * Returns the EUI-48 of the NIC the AV module is attached to.
		 * </summary>
		 * <remarks>
		 * This property is <c>null</c> if the module is not locally available.
		 * </remarks>
		 */
		public PhysicalAddress NIC { get; private set; }

		/**
		 * <summary>
		 * Returns the version of the AV module firmware.
		 * </summary>
		 * <remarks>
		 * This property is <c>null</c> if the module is not locally available.
		 * </remarks>
		 */
		public string Version { get; private set; }
		/**
		 * <summary>
		 * Returns the version of the AV module hardware.
		 * </summary>
		 * <remarks>
		 * This property is <c>null</c> if the module is not locally available.
		 * </remarks>
		 */
		public string Manufacturing { get; private set; }

		/**
		 * <summary>
		 * Initializes the new object in access by MAC.
		 * </summary>
		 */
		public AvModule(PhysicalAddress mac)
		{
			// Only the MAC is known here, so Local stays null; the SetNmk methods read
			// Local.Value, which throws InvalidOperationException on a null Local.
			MAC = mac;
		}

		/**
		 * <summary>
		 * Initializes the new object with the given module data.
		 * </summary>
		 */
		public AvModule(bool local, PhysicalAddress mac, PhysicalAddress nic, string version, string manufacturing)
		{
			// Every property is filled here, so Local has a value and the NMK methods can check
			// it.
			Local = local;
			MAC = mac;
			NIC = nic;
			Version = version;
			Manufacturing = manufacturing;
		}

		/**
		 * <summary>
		 * Free managed and unmanaged resources when GC runs in finalization.
		 * </summary>
		 */
		~AvModule()
		{
			// From the finalizer only the disposed flag is set; the worker is another managed
			// object and may already be finalized.
			Dispose(false);
		}

		#region IDisposable

		/**
		 * <summary>
		 * Free managed and unmanaged resources.
		 * </summary>
		 */
		public void Dispose()
		{
			Dispose(true);
			// Dispose already ran, so the finalizer has nothing left to do and is skipped.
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
		 * When an AV module performs an asynchronous operation it must not be
		 * allowed to be disposed. Therefore, it has to be ensured that there
		 * is no pending operation before managed resources are disposed. This
		 * is guaranteed by the client code, so no additional checks are
		 * performed in the class.
		 * </para>
		 * </remarks>
		 */
		private void Dispose(bool disposing)
		{
			// Repeated Dispose calls return here, so the worker is disposed at most once.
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
					// The worker exists only after a first SetNmkAsync call, hence the null check.
					worker.Dispose();
				}
			}

			disposed = true;
		}

		/**
		 * <summary>
		 * Verifies that an object instance of the type AvModule has not been
		 * disposed.
		 * </summary>
		 * <remarks>
		 * No thread safety mechanisms are realized with this method; if they
		 * are necessary they must be implemented by the caller.
		 * </remarks>
		 */
		public void VerifyNotDisposed()
		{
			if (disposed)
			{
				// The type name comes from GetType, so a subclass reports its own name.
				throw new ObjectDisposedException(GetType().FullName, "The object is already disposed.");
			}
		}

		private bool disposed;

		#endregion IDisposable

		#region module operations

		/**
		 * <summary>
		 * Sets the NMK for the AV module.
		 * </summary>
		 * <param name="key">
		 * The NMK to be set, a byte array not bigger than 16 bytes.
		 * </param>
		 * <exception cref="ObjectDisposedException">
		 * The AV module is disposed.
		 * </exception>
		 * <exception cref="ArgumentNullException">
		 * key is <c>null</c>.
		 * </exception>
		 * <exception cref="ArgumentOutOfRangeException">
		 * key is bigger than 16 bytes.
		 * </exception>
		 * <exception cref="InvalidOperationException">
		 * The AV module is not in local access.
		 * </exception>
		 * <exception cref="ResultException">
		 * The exception thrown by the module; the exception error code is the
		 * result code.
		 * </exception>
		 */
		public void SetNmk(byte[] key)
		{
			// The checks run in this order: disposed, then local access, then the key, so a
			// disposed or remote module fails before the key is examined.
			VerifyNotDisposed();

			// Local is null for a module built from a MAC alone; Value then throws
			// InvalidOperationException before the local check is reached.
			if (!Local.Value)
			{
				throw new InvalidOperationException(
					"The current AV module is not local.");
			}

			if (key == null)
			{
				throw new ArgumentNullException("key", "The key must not be null.");
			}
			// Keys shorter than 16 bytes are passed through as they are, and an empty array passes
			// this check.
			if (key.Length > 16)
			{
				throw new ArgumentOutOfRangeException("key", "The key length is limited to 16 bytes.");
			}

			// The MAC goes to the driver as its 6 raw address bytes; a non-EOK result becomes a
			// ResultException carrying the driver's code and text.
			int rc = UnsafeNativeMethods.AvSetLocalNmk(MAC.GetAddressBytes(), key);
			if (rc != UnsafeNativeMethods.EOK)
			{
				throw new ResultException(rc);
			}
		}

		/**
		 * <summary>
		 * Sets the NMK for the AV module.
		 * </summary>
		 * <param name="password">
		 * The passphrase from which the NMK is derived.
		 * </param>
		 * <exception cref="ObjectDisposedException">
		 * The AV module is disposed.
		 * </exception>
		 * <exception cref="ArgumentNullException">
		 * password is <c>null</c> or an empty string.
		 * </exception>
		 * <exception cref="InvalidOperationException">
		 * The AV module is not in local access.
		 * </exception>
		 * <exception cref="ResultException">
		 * The exception thrown by the module; the exception error code is the
		 * result code.
		 * </exception>
		 * <remarks>
		 * This function generates the NMK from the passphrase and sets the key
		 * for the device.
		 * </remarks>
		 */
		public void SetNmk(string password)
		{
			VerifyNotDisposed();

			if (!Local.Value)
			{
				throw new InvalidOperationException(
					"The current AV module is not local.");
			}

			// An empty passphrase is rejected like null, so the driver never receives a bare
			// terminating zero.
			if (string.IsNullOrEmpty(password))
			{
				throw new ArgumentNullException("key", "The key must not be null or empty.");
			}
			// The driver expects a zero-terminated UTF-8 string, so Utf8Zero adds one trailing
			// zero byte; "abc" becomes 4 bytes.
			byte[] utf8 = new AvString(password).Utf8Zero;

			int rc = UnsafeNativeMethods.AvSetLocalNmkFromPassword(MAC.GetAddressBytes(), utf8);
			if (rc != UnsafeNativeMethods.EOK)
			{
				throw new ResultException(rc);
			}
		}

		/**
		 * <summary>
		 * Sets the NMK for the AV module asynchronously.
		 * </summary>
		 * <param name="key">
		 * The NMK to be set, a byte array not bigger than 16 bytes.
		 * </param>
		 * <remarks>
		 * This method is a specialized method for asynchronous
		 * operations. It permits the asynchronous execution of an
		 * <c>AvModule.SetNmk</c> call. An event handler that will be called
		 * later has to be defined to examine the result.
		 * </remarks>
		 */
		public void SetNmkAsync(byte[] key)
		{
			// The arguments are checked here on the calling thread, so bad input throws right away
			// instead of arriving later as the completion error.
			VerifyNotDisposed();

			if (!Local.Value)
			{
				throw new InvalidOperationException(
					"The current AV module is not local.");
			}

			if (key == null)
			{
				throw new ArgumentNullException("key", "The key must not be null.");
			}
			if (key.Length > 16)
			{
				throw new ArgumentOutOfRangeException("key", "The key length is limited to 16 bytes.");
			}

			// The worker is created lazily and reused by every later asynchronous call on this
			// module.
			if (worker == null)
			{
				worker = new BackgroundWorker();
			}
			// Only one operation may run at a time; this check must come before the handlers are
			// attached, or a rejected call would leave extra handlers on the worker.
			if (worker.IsBusy)
			{
				throw new InvalidOperationException(
					"Another asynchronous operation is still pending.");
			}

			// Both handlers are attached for each run and each one removes itself when it runs, so
			// a reused worker never calls a handler twice.
			worker.DoWork += OnDoWork;
			worker.RunWorkerCompleted += OnWorkerCompleted;
			// The key array is passed by reference, so the caller must not change it until
			// AsyncCompleted is raised.
			worker.RunWorkerAsync(key);
		}

		/**
		 * <summary>
		 * Sets the NMK for the AV module asynchronously.
		 * </summary>
		 * <param name="password">
		 * The passphrase from which the NMK is derived.
		 * </param>
		 * <remarks>
		 * This method is a specialized method for asynchronous
		 * operations. It permits the asynchronous execution of an
		 * <c>AvModule.SetNmk</c> call. An event handler that will be called
		 * later has to be defined to examine the result.
		 * </remarks>
		 */
		public void SetNmkAsync(string password)
		{
			VerifyNotDisposed();

			if (!Local.Value)
			{
				throw new InvalidOperationException(
					"The current AV module is not local.");
			}

			if (string.IsNullOrEmpty(password))
			{
				throw new ArgumentNullException("key", "The key must not be null or empty.");
			}

			// This shares the worker and the one-at-a-time rule with the byte[] overload.
			if (worker == null)
			{
				worker = new BackgroundWorker();
			}
			if (worker.IsBusy)
			{
				throw new InvalidOperationException(
					"Another asynchronous operation is still pending.");
			}

			worker.DoWork += OnDoWork;
			worker.RunWorkerCompleted += OnWorkerCompleted;
			// The string argument tells OnDoWork to take the passphrase path.
			worker.RunWorkerAsync(password);
		}

		/**
		 * <summary>
		 * Occurs when an asynchronous operation is completed.
		 * </summary>
		 * <remarks>
		 * Subscribing to this event is required for processing the result of
		 * the asynchronous operations.
		 * </remarks>
		 */
		public event RunWorkerCompletedEventHandler AsyncCompleted;

		/**
		 * <summary>
		 * Does the AvModule specific work in the background worker thread.
		 * </summary>
		 * <param name="sender">
		 * The object on whose thread the work is run.
		 * </param>
		 * <param name="args">
		 * A <c>DoWorkEventArgs</c> that contains the argument that determines
		 * the asynchronous operation, either a key or a password.
		 * </param>
		 */
		private void OnDoWork(object sender, DoWorkEventArgs args)
		{
			// The handler removes itself first, so the next asynchronous call can attach it again
			// without duplicates.
			worker.DoWork -= OnDoWork;

			// The argument is either a string or a byte[]; the string test comes first, and an
			// argument of any other type does nothing.
			string password = args.Argument as string;
			if (password != null)
			{
				// Exceptions from SetNmk are caught by the BackgroundWorker and handed to the
				// completion event in args.Error.
				SetNmk(password);
				return;
			}
			byte[] key = args.Argument as byte[];
			if (key != null)
			{
				SetNmk(key);
			}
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
			// The handler removes itself before raising the event, so a subscriber can start the
			// next operation from within its handler.
			worker.RunWorkerCompleted -= OnWorkerCompleted;

			// The delegate is copied to a local first, so an unsubscribe on another thread cannot
			// null it between the check and the call.
			RunWorkerCompletedEventHandler handler = AsyncCompleted;
			if (handler != null) {
				handler(this, args);
			}
		}

		/**
		 * <summary>
		 * Turns the class object info into a string.
		 * </summary>
		 * <returns>
		 * The string representing the class object info.
		 * </returns>
		 */
		public override string ToString()
		{
			StringBuilder str = new StringBuilder(64);
			// Local is null when only a MAC was given; such a module is shown as "n.a.".
			if (Local.HasValue)
			{
				str.Append(Local.Value ? "local" : "remote");
			}
			else
			{
				str.Append("n.a.");
			}
			str.AppendFormat(" MAC:{0}", MAC);
			if (NIC != null)
			{
				str.AppendFormat(" NIC:{0}", NIC);
			}
			if (Version != null)
			{
				str.Append(' ').Append(Version);
			}
			if (Manufacturing != null)
			{
				str.Append(' ').Append(Manufacturing);
			}
			return str.ToString();
		}

		/**
		 * <summary>
		 * A background worker required for asynchronous operations.
		 * </summary>
		 */
		private BackgroundWorker worker;

		#endregion module operations
	}
}
