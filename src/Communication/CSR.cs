/*
 * 
 * The CSR is the main, generic data structure representation of the Configuration/Status
 * Registers (CSRs) of the Control Resource Device.
 * 
 * The data contained in these buffers is usually controlled in the form of CSR messages.
 * 
 */
using System;
using System.Text;

namespace SolviVia.Communication
{
	/// <summary>
	/// The CSR size and data buffer that represents the Control Resource CSRs
	/// </summary>
	public class CSR
	{
		/// <summary>
		/// Register addresses of the vehicle's CSR image.
		/// </summary>
		public enum CSR_ADDRESS
		{
			CSR_CONTROL_MOTOR1 = 0,
			CSR_REQUEST_SAVE_PARAMETERS = 0xEE,
			CSR_REQ_HARDWARE_COMPONENT_VERSIONS = Protocol_PRO4_Packet.ADDR_CONFIG_DATA,
		}


		/// <summary>
		/// The CSR data buffer that holds all our read/write CSR values
		/// </summary>
		internal byte[] csr_buffer;

		/// <summary>
		/// The generic CSR constructor allocates the CSR data buffer which
		/// represents our CSRs.
		/// </summary>
		public CSR()
		{
			// Default image is 240 bytes, and addresses are byte offsets into it.
			csr_buffer = new byte[Protocol_PRO4_Packet.TOP_OF_CSR];
		}

		/// <summary>
		/// The generic CSR constructor allocates the CSR data buffer which
		/// represents our CSRs.
		/// </summary>
		public CSR(int size)
		{
			csr_buffer = new byte[size];
		}

		/// <summary>
		/// Explicitly write an array of data to the CSR at the given
		/// CSR address.
		/// </summary>
		/// <param name="addr">CSR address</param>
		/// <param name="data">Byte array to write to the CSRs</param>
		public void CSR_SetData(UInt32 addr, byte[] data)
		{
			// Every accessor locks the same SyncRoot, so a single call is atomic against others. A
			// sequence of calls is not.
			lock (csr_buffer.SyncRoot)
			{
				// There is no bounds check. Past the end, IndexOutOfRangeException is thrown after
				// the earlier bytes have already been written.
				for (UInt32 i = 0; i < data.Length; i++)
				{
					csr_buffer[addr + i] = data[i];
				}
			}
		}

		/// <summary>
		/// Explicitly write an array of data to the CSR at the given
		/// CSR address.
		/// </summary>
		/// <param name="addr">CSR address</param>
		/// <param name="data">Byte array to write to the CSRs</param>
		public void CSR_SetData(UInt32 addr, byte[] data, Int32 offset, Int32 len)
		{
			// Unlike the overload above, this one swallows out-of-range errors: the write stops
			// silently and the bytes before the end stay written.
			try
			{
				lock (csr_buffer.SyncRoot)
				{
					for (UInt32 i = 0; i < len; i++)
					{
						csr_buffer[addr + i] = data[offset + i];
					}
				}
			}
			catch (System.IndexOutOfRangeException)
			{
			}
		}

		/// <summary>
		/// Explicitly write a byte to the CSRs at the given address
		/// </summary>
		/// <param name="addr">CSR address</param>
		/// <param name="val">Byte value to write to the CSRs</param>
		public void CSR_SetData(ref UInt32 addr, byte val)
		{
			CSR_SetData(addr, new byte[] { val });
			addr += 1;
		}

		/// <summary>
		/// Explicitly write a signed short (16-bit) value to the CSR
		/// at the given CSR address.
		/// </summary>
		/// <param name="addr">CSR address</param>
		/// <param name="val">Signed short value to write to the CSRs</param>
		public void CSR_SetData(ref UInt32 addr, Int16 val)
		{
			CSR_SetData(addr, BitConverter.GetBytes(val));
			addr += 2;
		}

		/// <summary>
		/// Explicitly write an unsigned short (16-bit) value
		/// to the CSR at the given CSR address.
		/// </summary>
		/// <param name="addr">CSR address</param>
		/// <param name="val">Unsigned short value to write to the CSRs</param>
		public void CSR_SetData(ref UInt32 addr, UInt16 val)
		{
			CSR_SetData(addr, BitConverter.GetBytes(val));
			addr += 2;
		}

		/// <summary>
		/// Explicitly write an int (32-bit) value in little-endian 
		/// format to the CSR at the given CSR address.
		/// </summary>
		/// <param name="addr">CSR address</param>
		/// <param name="val">Int value to write to the CSRs</param>
		public void CSR_SetData(ref UInt32 addr, Int32 val)
		{
			// Byte order is BitConverter's, which is the host's.
			CSR_SetData(addr, BitConverter.GetBytes(val));
			addr += 4;
		}

		/// <summary>
		/// Explicitly write an unsigned int (32-bit) value in little-endian 
		/// format to the CSR at the given CSR address.
		/// </summary>
		/// <param name="addr">CSR address</param>
		/// <param name="val">Unsigned int value to write to the CSRs</param>
		public void CSR_SetData(ref UInt32 addr, UInt32 val)
		{
			CSR_SetData(addr, BitConverter.GetBytes(val));
			addr += 4;
		}

		/// <summary>
		/// Get an unsigned short value from the CSRs at the
		/// given CSR addrress.
		/// </summary>
		/// <param name="addr">CSR address</param>
		/// <returns>Unsigned short value</returns>
		public ushort CSR_Get_UInt16(ref UInt32 addr)
		{
			UInt16 val;
			lock (csr_buffer.SyncRoot)
			{
				val = BitConverter.ToUInt16(csr_buffer, (int)addr);
			}
			// addr advances only after a successful read; an exception leaves it unchanged.
			addr += 2;
			return val;
		}

		/// <summary>
		/// Get a signed short value from the CSRs at the
		/// given CSR addrress.
		/// </summary>
		/// <param name="addr">CSR address</param>
		/// <returns>Signed short value</returns>
		public Int16 CSR_Get_Int16(ref UInt32 addr)
		{
			Int16 val;
			lock (csr_buffer.SyncRoot)
			{
				val = BitConverter.ToInt16(csr_buffer, (int)addr);
			}
			addr += 2;
			return val;
		}

		/// <summary>
		/// Get an unsigned int (32-bit) value from the CSRs
		/// at the given CSR addrress.
		/// </summary>
		/// <param name="addr">CSR address</param>
		/// <returns>Unsigned int value</returns>
		public UInt32 CSR_Get_UInt32(ref UInt32 addr)
		{
			UInt32 val;
			lock (csr_buffer.SyncRoot)
			{
				val = BitConverter.ToUInt32(csr_buffer, (int)addr);
			}
			addr += 4;
			return val;
		}

		/// <summary>
		/// Get a signed int (32-bit) value from the CSRs
		/// at the given CSR addrress.
		/// </summary>
		/// <param name="addr">CSR address</param>
		/// <returns>Signed int value</returns>
		public Int32 CSR_Get_Int32(ref UInt32 addr)
		{
			Int32 val;
			lock (csr_buffer.SyncRoot)
			{
				val = BitConverter.ToInt32(csr_buffer, (int)addr);
			}
			addr += 4;
			return val;
		}

		/// <summary>
		/// Get a byte value from the CSRs
		/// at the given CSR addrress.
		/// </summary>
		/// <param name="addr">CSR address</param>
		/// <returns>Byte value</returns>
		public byte CSR_GetByte(ref UInt32 addr)
		{
			byte val;
			lock (csr_buffer.SyncRoot)
			{
				val = csr_buffer[addr];
			}
			addr++;
			return val;
		}

		/// <summary>
		/// Get a byte array from the CSRs, of length (length) that starts
		/// at given CSR addrress.
		/// </summary>
		/// <param name="addr">CSR address</param>
		/// <param name="length">Length, in bytes, to return</param>
		/// <returns>Byte array of length 'length' starting at address 'addr'</returns>
		public byte[] CSR_GetDataCopy(UInt32 addr, UInt32 length)
		{
			// Returns a new array, so the caller can keep it after the lock is released without
			// seeing later writes. Length 0 gives an empty array.
			byte[] data = new byte[length];
			lock (csr_buffer.SyncRoot)
			{
				for (UInt32 i = 0; i < length; i++)
				{
					data[i] = csr_buffer[i + addr];
				}
			}
			return data;
		}
	}
}
