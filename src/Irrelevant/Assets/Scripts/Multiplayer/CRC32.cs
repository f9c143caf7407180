/*
 * Computes a running table-driven CRC-32 checksum over values fed in one at a time. A shared
 * 256-entry table is built once, and each instance keeps its own register in CRC, which starts at
 * all ones. Every Include overload breaks its value into bytes and runs each byte through the same
 * one-lookup update, so the result depends on the order of calls. CRC holds the running register
 * as is.
 */
using System;

namespace Irrelevant.Assets.Scripts.Multiplayer {
	
	[Serializable]
	public class CRC32 {
		public uint CRC;
		
		private static uint[] table;
		
		/// <summary>
		/// table[i] is the register change from shifting byte value i through eight bit steps with
		/// kPoly, so each later byte costs one lookup.
		/// </summary>
		static CRC32() {
			table = new uint[256];
			const uint kPoly = 0xedb88320u;
			uint temp = 0;
			for(uint i = 0; i < table.Length; ++i) {
				temp = i;
				for(int j = 8; j > 0; --j) {
					if((temp & 1) == 1) {
						temp = (uint)((temp >> 1) ^ kPoly);
					} else {
						temp >>= 1;
					}
				}
				
				table[i] = temp;
			}
		}
		
		public CRC32() {
			CRC = uint.MaxValue;
		}
		
		public void Include(byte[] bytes) {
			for(int i = 0; i < bytes.Length; ++i) {
				// The register's low byte XOR the input byte picks the entry, then the register
				// shifts right eight.
				byte index = (byte)(((CRC) & 0xff) ^ bytes[i]);
				CRC = (uint)((CRC >> 8) ^ table[index]);
			}
		}
		
		public void Include(byte data) {
			byte index = (byte)(((CRC) & 0xff) ^ data);
			CRC = (uint)((CRC >> 8) ^ table[index]);
		}
		
		/// <summary>
		/// Bytes go in lowest first, so 0x11223344 is fed as 0x44, 0x33, 0x22, 0x11.
		/// </summary>
		public void Include(uint data) {
			byte b0 = (byte)(data & 0xff),
				 b1 = (byte)((data >> 8) & 0xff),
				 b2 = (byte)((data >> 16) & 0xff),
				 b3 = (byte)((data >> 24) & 0xff);
			byte index = (byte)(((CRC) & 0xff) ^ b0);
			CRC = (uint)((CRC >> 8) ^ table[index]);
			index = (byte)(((CRC) & 0xff) ^ b1);
			CRC = (uint)((CRC >> 8) ^ table[index]);
			index = (byte)(((CRC) & 0xff) ^ b2);
			CRC = (uint)((CRC >> 8) ^ table[index]);
			index = (byte)(((CRC) & 0xff) ^ b3);
			CRC = (uint)((CRC >> 8) ^ table[index]);
		}
		
		public void Include(int data) {
			Include((uint)data);
		}
		
		public void Include(ushort data) {
			byte b0 = (byte)(data & 0xff),
			     b1 = (byte)((data >> 8) & 0xff);
			byte index = (byte)(((CRC) & 0xff) ^ b0);
			CRC = (uint)((CRC >> 8) ^ table[index]);
			index = (byte)(((CRC) & 0xff) ^ b1);
			CRC = (uint)((CRC >> 8) ^ table[index]);							
		}

		public void Include(short data) {
			Include((ushort)data);
		}
		
		public void Include(short[] data) {
			for(int i = 0; i < data.Length; ++i) {
				Include((ushort)data[i]);
			}
		}

		/// <summary>
		/// Each char is fed as its two UTF-16 bytes, low first: "A" gives 0x41 then 0x00.
		/// </summary>
		public void Include(string s) {
			for(int i = 0; i < s.Length; ++i) {
				char c = s[i];
				Include((ushort)c);
			}
		}


		public void Include(float f) {
			// BitConverter uses the machine's byte order.
			byte[] fBytes = BitConverter.GetBytes(f);
			Include(fBytes);
		}

		public void Include(double d) {
			byte[] dBytes = BitConverter.GetBytes(d);
			Include(dBytes);
		}

		public void Include(bool val) {
			if(val) {
				Include((byte)1);
			} else {
				Include((byte)0);
			}
		}
	}
}
