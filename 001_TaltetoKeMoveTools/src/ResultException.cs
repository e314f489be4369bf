/**
 * Description:
 *   Defines the class ResultException.
 */

using System;
using System.ComponentModel;
using System.Runtime.Serialization;
using System.Security.Permissions;
using System.Text;

namespace Talteto.KeMove.Tools
{
	/**
	 * <summary>
	 * Represents an exception that may be thrown by AV module operations.
	 * </summary>
	 */
	[Serializable()]
	public class ResultException : System.Exception
	{
		/**
		 * <summary>
		 * Initializes a new instance of the <c>ResultException</c> class.
		 * </summary>
		 */
		public ResultException() : base()
		{
		}

		/**
		 * <summary>
		 * Initializes a new instance of the <c>ResultException</c> class
		 * with the specified error code.
		 * </summary>
		 * <param name="code">
		 * The error code.
		 * </param>
		 */
		public ResultException(int code) : base(ErrorText(code))
		{
			// The message is taken from the driver at construction, so the driver must be loadable
			// even for this error path.
			Code = code;
		}

		/**
		 * <summary>
		 * Initializes a new instance of the <c>ResultException</c> class
		 * with a specified error message.
		 * </summary>
		 * <param name="message">
		 * A string that describes the error.
		 * </param>
		 */
		public ResultException([Localizable(false)] string message) : base(message)
		{
		}

		/**
		 * <summary>
		 * Initializes a new instance of the <c>ResultException</c> class
		 * with a specified error message and a reference to the inner exception
		 * that is the cause of this exception.
		 * </summary>
		 * <param name="message">
		 * A string that describes the error.
		 * </param>
		 * <param name="inner">
		 * The inner exception.
		 * </param>
		 */
		public ResultException([Localizable(false)] string message, Exception inner) : base(message, inner)
		{
		}

		/**
		 * <summary>
		 * Initializes a new instance of the <c>ResultException</c> class
		 * with serialized data.
		 * </summary>
		 * <param name="info">
		 * The <c>SerializationInfo</c>that holds the serialized object data
		 * about the exception being thrown.
		 * </param>
		 * <param name="context">
		 * The <c>StreamingContext</c> that contains contextual information
		 * about the source or destination.
		 * </param>
		 */
		protected ResultException(SerializationInfo info, StreamingContext context) :
			base(info, context)
		{
			// This reads the key that GetObjectData writes; the two names must match, or
			// deserializing throws.
			Code = info.GetInt32("ErrorCode");
		}

		/**
		 * <summary>
		 * Gets the error code.
		 * </summary>
		 */
		public int Code { get; internal set; }

		/**
		 * <summary>
		 * Gets a message that describes the current exception.
		 * </summary>
		 * <value>
		 * The error message that explains the reason for the exception,
		 * followed by the error code if it is not <c>EOK</c>.
		 * </value>
		 */
		public override string Message {
			get {
				StringBuilder str = new StringBuilder(512);
				str.Append(base.Message);
				// A code of EOK, as in the message-only constructors, adds no suffix; code 2
				// appends "(error code: 2)" straight after the text.
				if (Code != UnsafeNativeMethods.EOK)
				{
					str.Append("(error code: ");
					str.Append(Code);
					str.Append(")");
				}
				return str.ToString();
			}
		}

		/**
		 * <summary>
		 * Returns an error message based on the given error code.
		 * </summary>
		 * <param name="rc">
		 * The error code.
		 * </param>
		 * <returns>
		 * The error message for code.
		 * </returns>
		 */
		private static string ErrorText(int rc)
		{
			IntPtr psz = UnsafeNativeMethods.AvErrorText(rc);
			// The driver owns the returned text; it is copied into a managed string right away.
			AvString str = new AvString(psz);
			return str.Str;
		}

		/**
		 * <summary>
		 * Sets the <c>SerializationInfo</c> class with information about the
		 * exception.
		 * </summary>
		 * <param name="info">
		 * The object that holds the serialized object data.
		 * </param>
		 * <param name="context">
		 * The contextual information about the source or destination.
		 * </param>
		 * <exception cref="ArgumentNullException">
		 * <c>info</c> is <c>null</c>.
		 * </exception>
		 */
		[SecurityPermission(SecurityAction.Demand, SerializationFormatter = true)]
		public override void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			if (info == null)
			{
				throw new ArgumentNullException("info");
			}
			// The code is added before the base data so that it travels with the serialized
			// exception and the serialization constructor can read it back.
			info.AddValue("ErrorCode", Code);
			base.GetObjectData(info, context);
		}
	}
}
