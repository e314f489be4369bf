/**
 * Description:
 *   Defines the class AvBytes and its subordinate classes AvString.
 */

using System;
using System.Text;

namespace Talteto.KeMove.Tools
{
	/**
	 * <summary>
	 * Provides a class to store byte strings and provides methods to perform
	 * conversions between UTF8 strings and native C strings (zero terminated
	 * UTF8 strings).
	 * </summary>
	 * <example>
	 * A generic byte string can be initialized as follows:
	 * <code>
	 * byte[] bytecode = { 0xFE, 0xED, 0x00, 0x0A, 0xFE };
	 * AvBytes bytes = new AvBytes(bytecode);
	 * System.Console.WriteLine("bytes=" + bytes);
	 * </code>
	 * <c>ToString()</c> will return the string
	 * <c>"\xfe\xed\x00\x0a\xfe"</c>. Non-ASCII and non-printable characters
	 * appear as hexadecimal character codes. Therefore, don't
	 * expect <c>ToString()</c> to return the original string used to
	 * initialize the object.
	 * </example>
	 */
	public class AvBytes
	{
		/**
		 * <summary>
		 * Initializes a new instance of the class <c>AvBytes</c> with the
		 * specified byte argument.
		 * </summary>
		 * <param name="b">
		 * A byte.
		 * </param>
		 */
		public AvBytes(byte b)
		{
			Bytes = new byte[] { b };
		}

		/**
		 * <summary>
		 * Initializes a new instance of the class <c>AvBytes</c> with the
		 * specified char argument.
		 * </summary>
		 * <param name="ch">
		 * A char.
		 * </parm>
		 */
		public AvBytes(char ch)
		{
			Bytes = new byte[] { (byte) ch };
		}

		/**
		 * <summary>
		 * Initializes a new instance of the class <c>AvBytes</c> with the
		 * specified byte argument.
		 * </summary>
		 * <param name="bytes">
		 * A byte array.
		 * </parm>
		 * <exception cref="ArgumentNullException">
		 * The byte array <c>bytes</c> is <c>null</c>.
		 * </exception>
		 */
		public AvBytes(byte[] bytes)
		{
			if (bytes == null)
			{
				// The array is kept by reference, not copied; later changes to it show in Bytes
				// and ToString.
				throw new ArgumentNullException("bytes", "The bytes array must not be null.");
			}
			Bytes = bytes;
		}

		/**
		 * <summary>
		 * Initializes a new instance of the class <c>AvBytes</c> with the
		 * specified byte argument.
		 * </summary>
		 * <param name="chars">
		 * A character array.
		 * </parm>
		 * <exception cref="ArgumentNullException">
		 * The character array is <c>null</c>.
		 * </exception>
		 */
		public AvBytes(char[] chars)
		{
			if (chars == null)
			{
				throw new ArgumentNullException("chars", "The character array must not be null.");
			}
			Bytes = new byte[chars.Length];
			for (int i=0; i < chars.Length; i++)
			{
				// Each char is cut to its low byte, so only chars up to 0xFF keep their value; 'é'
				// (0xE9) stays 0xE9, while U+20AC becomes 0xAC.
				Bytes[i] = (byte)chars[i];
			}
		}

		/**
		 * <summary>
		 * Initializes a new instance of the class <c>AvBytes</c> with the
		 * specified byte argument.
		 * </summary>
		 * <param name="bytes">
		 * A byte array.
		 * </parm>
		 * <param name="off">
		 * The offset in <c>bytes</c> at which bytes start.
		 * </param>
		 * <param name="count">
		 * The number of bytes to be used for initialization.
		 * </parm>
		 * <exception cref="ArgumentNullException">
		 * The byte array <c>bytes</c> is <c>null</c>.
		 * </exception>
		 */
		public AvBytes(byte[] bytes, int off, int count)
		{
			if (bytes == null)
			{
				throw new ArgumentNullException("bytes", "The bytes array must not be null.");
			}
			// Offset and count are checked by Buffer.BlockCopy, which throws when they lie outside
			// the array.
			Bytes = new byte[count];
			Buffer.BlockCopy(bytes, off, Bytes, 0, count);
		}

		/**
		 * <summary>
		 * Initializes a new instance of the class <c>AvBytes</c> with the
		 * specified byte argument.
		 * </summary>
		 * <param name="psz">
		 * A native C string that will be converted to an array of bytes.
		 * </parm>
		 */
		public AvBytes(IntPtr psz)
		{
			if (psz != IntPtr.Zero)
			{
				// The terminating zero is not copied; "ab\0" gives 2 bytes.
				int count = CStrlen(psz);
				Bytes = new byte[count];
				System.Runtime.InteropServices.Marshal.Copy(psz, Bytes, 0, count);
			}
			else
			{
				// A zero pointer gives no bytes, as an empty string does.
				Bytes = new byte[0];
			}
		}

		/**
		 * <summary>
		 * Gets the array of bytes that was provided when the byte string was
		 * instantiated.
		 * </summary>
		 */
		public byte[] Bytes { get; private set; }

		/**
		 * <summary>
		 * Gets an array of characters that can be iterated as necessary.
		 * </summary>
		 */
		public char[] Chars
		{
			get
			{
				char[] chars = new char[Bytes.Length];
				// Array.CopyTo widens each byte to a char, so 0xE9 becomes 'é' and not a UTF-8
				// decoded character.
				Bytes.CopyTo(chars, 0);
				return chars;
			}
		}
		/**
		 * <summary>
		 * Returns a readable representation of the byte array.
		 * </summary>
		 * <remarks>
		 * The byte string is shown as a string using C syntax; non-printable
		 * and non-ASCII characters appear as hexadecimal character codes.
		 * </remarks>
		 */
		public override string ToString()
		{
			StringBuilder str = new StringBuilder(1024);
			// Any count but one is shown quoted, none as ""; a single byte is shown bare, so 'A'
			// shows as A and the array "AB" shows as "AB" in quotes.
			if (Bytes.Length != 1)
			{
				str.Append('"');
				for (int i=0; i < Bytes.Length; i++)
				{
					if (IsControl(Bytes[i]))
					{
						// Each byte outside 32..126 becomes a 4-character escape; 0x0A shows as
						// \x0a.
						str.AppendFormat("\\x{0:x2}", Bytes[i]);
					}
					else
					{
						str.Append((char)Bytes[i]);
					}
				}
				str.Append('"');
			}
			else if (IsControl(Bytes[0]))
			{
				str.AppendFormat("\\x{0:x2}", Bytes[0]);
			}
			else
			{
				str.Append((char)Bytes[0]);
			}
			return str.ToString();
		}

		/**
		 * <summary>
		 * Examines whether a given byte is not a printable ASCII character.
		 * </summary>
		 * <param name="b">
		 * A byte.
		 * </parm>
		 * <returns>
		 * <c>true</c> if b is not a printable ASCII character, <c>false</c>
		 * otherwise.
		 * </returns>
		 */
		public static bool IsControl(byte b)
		{
			// This covers printable ASCII 32..126; 127 (DEL) and every byte above it count as
			// control bytes.
			return b < 32 || b > 126;
		}

		/**
		 * <summary>
		 * Returns length the of a native C string.
		 * </summary>
		 * <param name="psz">
		 * The pointer to a native C strings.
		 * </parm>
		 * <returns>
		 * The length the of the C string.
		 * </returns>
		 */
		public static int CStrlen(IntPtr psz)
		{
			int cnt = 0;
			// This reads byte by byte until a zero byte, so the pointer must point at a
			// zero-terminated string.
			while (System.Runtime.InteropServices.Marshal.ReadByte(psz, cnt) != 0x0)
			{
				cnt++;
			}
			return cnt;
		}
	}


	/**
	 * <summary>
	 * Derives from the base class <c>AvBytes</c> and introduces methods to
	 * make UTF8 strings usable.
	 * </summary>
	 * <example>
	 * A UTF8 string can be initialized as follows:
	 * <code>
	 * using System;
	 * class Test
	 * {
	 *   public static void Main()
	 *   {
	 *     string s = "Welcome KeMove Tools!";
	 *     AvString str = new AvString(s);
	 *     Console.WriteLine("str='" + str + "'");
	 *   }
	 * }
	 * </code>
	 * <c>ToString()</c> returns the original string passed to the
	 * constructor.
	 * </example>
	 */
	public class AvString : AvBytes
	{
		/**
		 * <summary>
		 * Initializes a new instance of the class with an UTF8 encoded string.
		 * </summary>
		 * <param name="str">
		 * A string.
		 * </param>
		 * <exception cref="ArgumentNullException">
		 * The string argument is <c>null</c>.
		 * </exception>
		 */
		public AvString(string str) : base(Encoding.UTF8.GetBytes(str))
		{
			// base(bytes) initializes Bytes, str is stored here
			Str = str;
		}

		/**
		 * <summary>
		 * Initializes a new instance of the class using a byte[] that contains
		 * a zero terminated UTF8 string.
		 * </summary>
		 * <param name="utf8">
		 * A byte[] containing a zero terminated UTF8 encoded character sequence.
		 * </parm>
		 * <exception cref="ArgumentNullException">
		 * The byte array <c>utf8</c> is <c>null</c>.
		 * </exception>
		 */
		public AvString(byte[] utf8) : base(utf8)
		{
			int cnt = 0;
			// Decoding stops at the first zero byte or at the array end; {0x61,0x62,0,0x63} gives
			// "ab", while Bytes keeps all 4 bytes.
			while (cnt < Bytes.Length && Bytes[cnt] != 0x0)
			{
				cnt++;
			}
			// assume zero terminated UTF8 string
			Str = Encoding.UTF8.GetString(Bytes, 0, cnt);
		}

		/**
		 * <summary>
		 * Initializes a new instance of the class using a byte[] that contains
		 * a zero terminated UTF8 string.
		 * </summary>
		 * <param name="utf8">
		 * A byte[] containing a zero terminated UTF8 encoded character sequence.
		 * </parm>
		 * <param name="off">
		 * An offset to start with.
		 * </param>
		 * <param name="count">
		 * The number of bytes that will be used for the string.
		 * </param>
		 * <exception cref="ArgumentNullException">
		 * The byte array <c>utf8</c> is <c>null</c>.
		 * </exception>
		 */
		public AvString(byte[] utf8, int off, int count) : base(utf8, off, count)
		{
			int cnt = 0;
			// The zero search runs on the copied range only, so a terminator outside
			// off..off+count is never seen.
			while (cnt < Bytes.Length && Bytes[cnt] != 0x0)
			{
				cnt++;
			}
			// assume zero terminated UTF8 string
			Str = Encoding.UTF8.GetString(Bytes, 0, cnt);
		}

		/**
		 * <summary>
		 * Initializes a new instance of the class using a byte[] that contains
		 * a maybe zero terminated UTF8 string.
		 * </summary>
		 * <param name="utf8">
		 * A byte[] containing a UTF8 encoded character sequence, maybe zero
		 * terminated.
		 * </parm>
		 * <param name="count">
		 * The number of bytes that will be used for the string.
		 * </param>
		 * <exception cref="ArgumentNullException">
		 * The byte array <c>utf8</c> is <c>null</c>.
		 * </exception>
		 */
		public AvString(byte[] utf8, int count) : base(utf8, 0, count)
		{
			// Here the whole range is decoded, so an embedded zero byte shows up as a '\0'
			// character in Str.
			Str = Encoding.UTF8.GetString(Bytes);
		}

		/**
		 * <summary>
		 * Initializes a new instance of the class using a pszUtf8 pointing to
		 * a zero terminated UTF8 string.
		 * </summary>
		 * <param name="pszUtf8">
		 * A pointer to a zero terminated UTF8 encoded character sequence.
		 * </param>
		 */
		public AvString(IntPtr pszUtf8) : base(pszUtf8)
		{
			// assume zero terminated UTF8 string
			Str = Encoding.UTF8.GetString(Bytes);
		}

		/**
		 * <summary>
		 * Gets the string stored in <c>AvString</c>.
		 * </summary>
		 */
		public string Str { get; private set; }

		/**
		 * <summary>
		 * Returns the original UTF8 string passed to the constructor.
		 * </summary>
		 */
		public override string ToString()
		{
			// Str is the decoded text, so the inherited escaped byte view is not used for strings.
			return Str;
		}

		/**
		 * <summary>
		 * Returns the UTF8 bytes stored in the class, without an appended
		 * terminating zero.
		 * </summary>
		 */
		public byte[] Utf8
		{
			get {
				// This is the same array as Bytes, not a copy; changing it also changes Bytes but
				// not Str.
				return Bytes;
			}
		}

		/**
		 * <summary>
		 * Returns the zero terminated UTF8 representation of the string stored
		 * in the class.
		 * </summary>
		 */
		public byte[] Utf8Zero
		{
			get {
				// The new array is one byte longer and its last byte stays zero by default, which
				// gives the terminator.
				byte[] array = new byte[Bytes.Length + 1];
				Buffer.BlockCopy(Bytes, 0, array, 0, Bytes.Length);
				return array;
			}
		}
	}
}
