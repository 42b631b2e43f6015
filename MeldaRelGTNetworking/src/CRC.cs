using System;

namespace MeldaRel.GTNetworking
{
	/// <summary>
	/// CRC checksum generator
	/// </summary>
	class CRC
	{
		/// <summary>
		/// Reflected CRC-32 polynomial; the lookup table below is built from this same value.
		/// </summary>
		public const uint Polynomial = 0xedb88320;

		#region CRC generation
		private static uint[] table;

		// CRC lookup table
		static CRC()
		{
			table = new uint[256];
			uint temp;
			for (int i = 0; i <= 255; i ++) 
			{
				temp = (uint) i;
				for (int j = 8; j > 0; j --) 
				{
					if ((temp & 1) != 0)
					{
						temp = ((temp >> 1) ^ Polynomial);
					} 
					else 
					{
						temp >>= 1;
					}
				}
				table[i] = temp;
			}
		}

		// Checksum :
		// Determines the checksum of a certain length in a buffer starting at offset.
		public static void Checksum(byte[] buf, int ofs, int len, ref uint crc)
		{
			uint tmp = crc;
			for (int i = 0; i < len; i ++) 
			{
				// There is no initial or final inversion, so each block's value is the raw
				// register, starting from the sums entry of 0.
				tmp = ((tmp >> 8) & 0x00FFFFFF) ^ table[(tmp ^ buf[ofs + i]) & 0xff];
			}
			crc = tmp;
		}
		#endregion

		public static uint[] Checksums(System.IO.FileStream s, int blockSize)
		{
			return Checksums(s, blockSize, false);
		}

		public static uint[] Checksums(System.IO.FileStream s, int blockSize, bool showui)
		{
			// Ceiling division: a length of 10 with a block size of 4 gives 3 blocks, the last
			// covering 2 bytes. An empty file gives an empty array.
			int num_calcs = (int) ((s.Length + blockSize - 1) / blockSize);
			CrcChecksumProgressForm progress = null;
			// Integer division: the window appears only for 2002 or more blocks.
			if (showui && (num_calcs / 2 > 1000)) // if we need more than 2000 steps and a progress window is wanted.
			{
				progress = new CrcChecksumProgressForm();
				progress.Show();
			}
			uint[] sums = new uint[num_calcs];
			byte[] buf = new byte[blockSize];
			for (int i = 0; i < num_calcs; i ++) 
			{
				int readBuf = s.Read (buf, 0, blockSize);
				if (0 == readBuf) 
				{
					// If the stream ends early, the remaining entries stay 0.
					break;
				}
				Checksum(buf, 0, readBuf, ref sums[i]);

				if (null != progress)
				{
					// show progress
					progress.Progress = (decimal) i / num_calcs;
				}
			}
			if (null != progress)
			{
				progress.Close();
				progress.Dispose();
			}
			return sums;
		}

	}
}
