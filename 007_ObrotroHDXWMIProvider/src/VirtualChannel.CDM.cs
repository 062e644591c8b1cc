/*
 * Turns a compact audio format id, a 16-bit format type plus a 16-bit subformat of bit fields,
 * into a codec name and a rate figure. The constants define the bit fields per codec. GetBitRate
 * masks the fields it needs: for PCM and ADPCM it maps a two-bit rate code to a sample rate in Hz,
 * and for Vorbis and Speex it builds an index into the static format tables and multiplies that
 * row's Rate by 8. GetCodec only maps the format type to a name, and unknown types give 0 and "?".
 */
using System;
using System.Management;
using System.Security.Permissions;
using System.Runtime.InteropServices;


namespace Obrotro.HDX.WMI.Provider
{
	//============================================================
	// VORBIS/SPEEX FORMAT (ctxvdcam.dll)
	//============================================================
	class vdcam
	{
		// Format types
		//-------------------------------------------------------
		public const UInt16 FORMAT_LINEAR_PCM = 0x0001;
		/// <summary>
		/// ADPCM and ADPCM_EX are decoded the same way in both GetBitRate and GetCodec.
		/// </summary>
		public const UInt16 FORMAT_CTX_ADPCM = 0x0002;
		public const UInt16 FORMAT_CTX_ADPCM_EX = 0x0003;
		public const UInt16 FORMAT_CTX_VORBIS = 0x0004;
		public const UInt16 FORMAT_CTX_SPEEX = 0x0005;

		// XA SubFormat for Vorbis
		//-------------------------------------------------------
		public const UInt32 SUBFMT_CTX_VORBIS_MONO = 0x00000010; // general
		/// <summary>
		/// Channels sit in bits 4 to 7; GetBitRate treats 0x10 as one channel and any other value
		/// in that field as two.
		/// </summary>
		public const UInt32 SUBFMT_CTX_VORBIS_STEREO = 0x00000020; // GML
		public const UInt32 SUBFMT_CTX_VORBIS_MASK_CHANNELS = 0x000000f0;

		/// <summary>
		/// Quality sits in the low four bits; GetBitRate multiplies it by 2 to pick a row pair in
		/// VorbisFormats.
		/// </summary>
		public const UInt32 SUBFMT_CTX_VORBIS_Q0 = 0x00000000; // general
		public const UInt32 SUBFMT_CTX_VORBIS_Q1 = 0x00000001; // GML
		public const UInt32 SUBFMT_CTX_VORBIS_Q2 = 0x00000002; // Hi-Fi
		public const UInt32 SUBFMT_CTX_VORBIS_Q3 = 0x00000003;
		public const UInt32 SUBFMT_CTX_VORBIS_Q4 = 0x00000004;
		public const UInt32 SUBFMT_CTX_VORBIS_Q5 = 0x00000005;
		public const UInt32 SUBFMT_CTX_VORBIS_Q6 = 0x00000006;
		public const UInt32 SUBFMT_CTX_VORBIS_Q7 = 0x00000007;
		public const UInt32 SUBFMT_CTX_VORBIS_Q8 = 0x00000008;
		public const UInt32 SUBFMT_CTX_VORBIS_Q9 = 0x00000009;
		public const UInt32 SUBFMT_CTX_VORBIS_Q10 = 0x0000000a;
		public const UInt32 SUBFMT_CTX_VORBIS_MASK_QUALITY = 0x0000000f;
               
		// XA SubFormat for LinearPCM
		//-------------------------------------------------------
		public const UInt32 SUBFMT_LINEAR_PCM_8KHZ = 0x00000000;
		/// <summary>
		/// The rate code is two bits wide, so all four codes are covered and the PCM switch always
		/// sets a rate.
		/// </summary>
		public const UInt32 SUBFMT_LINEAR_PCM_11KHZ = 0x00000001;
		public const UInt32 SUBFMT_LINEAR_PCM_22KHZ = 0x00000002;
		public const UInt32 SUBFMT_LINEAR_PCM_44KHZ = 0x00000003;
		public const UInt32 SUBFMT_LINEAR_PCM_MASK_RATE = 0x00000003;

		// XA SubFormat for ADPCM
		//-------------------------------------------------------
		private const UInt32 SUBFMT_CTX_ADPCM_8KHZ = 0x00000000;
		private const UInt32 SUBFMT_CTX_ADPCM_11KHZ = 0x00000001;
		private const UInt32 SUBFMT_CTX_ADPCM_22KHZ = 0x00000002;
		private const UInt32 SUBFMT_CTX_ADPCM_44KHZ = 0x00000003;
		private const UInt32 SUBFMT_CTX_ADPCM_MASK_RATE = 0x00000003;

		/// <summary>
		/// ADPCM channel and depth bits are defined here, but GetBitRate reads only the two rate
		/// bits.
		/// </summary>
		private const UInt32 SUBFMT_CTX_ADPCM_MONO = 0x00000000;
		private const UInt32 SUBFMT_CTX_ADPCM_STEREO = 0x00000010;
		private const UInt32 SUBFMT_CTX_ADPCM_MASK_CHANNELS = 0x00000010;

		private const UInt32 SUBFMT_CTX_ADPCM_2BIT = 0x00000000;
		private const UInt32 SUBFMT_CTX_ADPCM_MASK_DEPTH = 0x00000100;

		private const UInt32 SUBFMT_CTX_ADPCM_RESERVED_MASK = 0x0000feec;

		// XA SubFormat for Speex
		//-------------------------------------------------------
		private const UInt32 SUBFMT_CTX_SPEEX_MONO = 0x00000010;   
		private const UInt32 SUBFMT_CTX_SPEEX_STEREO = 0x00000020; 
		/// <summary>
		/// GetBitRate does not read the Speex channel field; the band field picks the table column
		/// instead.
		/// </summary>
		private const UInt32 SUBFMT_CTX_SPEEX_MASK_CHANNELS = 0x000000f0;

		private const UInt32 SUBFMT_CTX_SPEEX_Q0 = 0x00000000; 
		private const UInt32 SUBFMT_CTX_SPEEX_Q1 = 0x00000001; 
		private const UInt32 SUBFMT_CTX_SPEEX_Q2 = 0x00000002; 
		private const UInt32 SUBFMT_CTX_SPEEX_Q3 = 0x00000003; 
		private const UInt32 SUBFMT_CTX_SPEEX_Q4 = 0x00000004; 
		private const UInt32 SUBFMT_CTX_SPEEX_Q5 = 0x00000005; 
		private const UInt32 SUBFMT_CTX_SPEEX_Q6 = 0x00000006; 
		private const UInt32 SUBFMT_CTX_SPEEX_Q7 = 0x00000007; 
		private const UInt32 SUBFMT_CTX_SPEEX_Q8 = 0x00000008; 
		private const UInt32 SUBFMT_CTX_SPEEX_Q9 = 0x00000009; 
		private const UInt32 SUBFMT_CTX_SPEEX_Q10 = 0x0000000a;
		private const UInt32 SUBFMT_CTX_SPEEX_MASK_QUALITY = 0x0000000f;

		/// <summary>
		/// Band sits in bits 8 to 11; GetBitRate maps narrowband (0) to column 0 and wideband or
		/// ultra-wideband to column 1.
		/// </summary>
		private const UInt32 SUBFMT_CTX_SPEEX_NARROWBAND = 0x00000000; 
		private const UInt32 SUBFMT_CTX_SPEEX_WIDEBAND = 0x00000100;   
		private const UInt32 SUBFMT_CTX_SPEEX_ULTRAWIDEBAND = 0x00000200;
		private const UInt32 SUBFMT_CTX_SPEEX_MASK_BAND = 0x00000f00;

		//---------------------------------------------------------
		[StructLayout(LayoutKind.Sequential, Pack = 1), ComVisible(false)]
		public struct FORMAT_ID
		{
			/// <summary>
			/// Two 16-bit fields laid out back to back with Pack = 1, 4 bytes in all with no
			/// padding.
			/// </summary>
			public UInt16 iFormat;      // Format type
			public UInt16 wSubFormat;   // Subformat of the iFormat
		}

		//-------------------------------------------------------
		static public UInt32 GetBitRate(FORMAT_ID format) 
		{
			// Sampling Rate
			//-------------------------------------------
			Int32 iSubFmt;
			// uRate first holds the masked rate code and is then overwritten with the rate in Hz.
			UInt32 uRate = 0;
			UInt32 quality;
			UInt32 band;
			UInt32 channel;

			// Any format type not listed falls out of the switch to the final return of 0.
			switch(format.iFormat) {
				
				case FORMAT_LINEAR_PCM: // PCM
					// SF: Sample Rate
					uRate = format.wSubFormat & SUBFMT_LINEAR_PCM_MASK_RATE;

					// Example: wSubFormat 0x0002 masks to code 2, which gives 22050.
					switch (uRate)
					{							
						case SUBFMT_LINEAR_PCM_8KHZ:
							uRate = 8000;
							break;
						case SUBFMT_LINEAR_PCM_11KHZ:
							uRate = 11025;
							break;
						case SUBFMT_LINEAR_PCM_22KHZ:
							uRate = 22050;
							break;
						case SUBFMT_LINEAR_PCM_44KHZ:
							uRate = 44100;
							break;
					}
					// For PCM the result is the sample rate in Hz, with no multiplier.
					return uRate;
	

				case FORMAT_CTX_ADPCM:// Obrotro ADPCM (MS ADPCM + variable header chunk)
				case FORMAT_CTX_ADPCM_EX:
					// SF: Sample Rate
					uRate = format.wSubFormat & SUBFMT_CTX_ADPCM_MASK_RATE;

					// Only the two low bits matter here, so wSubFormat 0x0013 (stereo bit set,
					// code 3) still gives 44100.
					switch (uRate)
					{
						case SUBFMT_CTX_ADPCM_8KHZ:
							uRate = 8000;
							break;
						case SUBFMT_CTX_ADPCM_11KHZ:
							uRate = 11025;
							break;
						case SUBFMT_CTX_ADPCM_22KHZ:
							uRate = 22050;
							break;
						case SUBFMT_CTX_ADPCM_44KHZ:
							uRate = 44100;
							break;
					}

					return uRate;
		
				case FORMAT_CTX_VORBIS:

					quality = format.wSubFormat & SUBFMT_CTX_VORBIS_MASK_QUALITY;
					channel = format.wSubFormat & SUBFMT_CTX_VORBIS_MASK_CHANNELS;
					channel = (channel == SUBFMT_CTX_VORBIS_MONO) ? 1u : 2u;
					// Example: wSubFormat 0x23 gives quality 3 and channel field 0x20, which
					// counts as two channels, so the index is 3 * 2 + 1 = 7.
					iSubFmt = (Int32)((quality * 2) + (channel - 1));

					// Continuing the example, VorbisFormats[7].Rate is 14000, so the result is
					// 14000 * 8 = 112000.
					return  vdcam.VorbisFormats[iSubFmt].Rate * 8;

				case FORMAT_CTX_SPEEX: // Speex

					band = format.wSubFormat & SUBFMT_CTX_SPEEX_MASK_BAND;
					quality = format.wSubFormat & SUBFMT_CTX_SPEEX_MASK_QUALITY;
					// Ultra-wideband also maps to column 1, so it reads the same row as wideband.
					channel = (band == SUBFMT_CTX_SPEEX_NARROWBAND) ? 0u : 1u;
					// Example: wSubFormat 0x0113 gives band 0x100 (column 1) and quality 3, so the
					// index is 7, and SpeexFormats[7].Rate 1225 * 8 gives 9800.
					iSubFmt = (Int32)(quality * 2 + channel);

					return vdcam.SpeexFormats[iSubFmt].Rate * 8;

			}

			return 0;
		}

		//-------------------------------------------------------
		static public string GetCodec(FORMAT_ID format)
		{
			switch (format.iFormat)
			{	
				case FORMAT_LINEAR_PCM:
					return "PCM";

				case FORMAT_CTX_ADPCM:
				case FORMAT_CTX_ADPCM_EX:
					return "ADPCM";
		
				case FORMAT_CTX_VORBIS:
					return "Vorbis";

				case FORMAT_CTX_SPEEX:
					return "Speex";
			}

			return "?";
		}

		/// <summary>
		/// VorbisFormats is ordered as pairs per quality level, mono first and stereo second, so
		/// row quality * 2 + (channels - 1) matches the SubFormat bits stored in that row.
		/// </summary>
		internal class VorbisFormat
		{
			public Int64 SubFormat;
			public float Quality;
			public UInt32 Rate;

			public VorbisFormat(Int64 SubFormat, float Quality, UInt32 Rate)
			{
				this.SubFormat = SubFormat;
				this.Quality = Quality;
				this.Rate = Rate;
			}
		}

		/// <summary>
		/// SpeexFormats is ordered as pairs per quality level, the 0x0001X narrowband entry first
		/// and the 0x0011X wideband entry second, which matches the index quality * 2 + band
		/// column.
		/// </summary>
		internal class SpeexFormat
		{
			public Int64 SubFormat;
			public UInt32 Rate;

			public SpeexFormat(Int64 SubFormat, UInt32 Rate)
			{
				this.SubFormat = SubFormat;
				this.Rate = Rate;
			}
		}


		//
		// Vorbis public format list
		//
		static public VorbisFormat[] VorbisFormats = 
		{
			new VorbisFormat(0x10, 0.0f, 6000),
			new VorbisFormat(0x20, 0.0f, 8000),
			new VorbisFormat(0x11, 0.1f, 7500),
			new VorbisFormat(0x21, 0.1f, 10000),
			new VorbisFormat(0x12, 0.2f, 8750),
			new VorbisFormat(0x22, 0.2f, 12000),
			new VorbisFormat(0x13, 0.3f, 10000),
			new VorbisFormat(0x23, 0.3f, 14000),
			new VorbisFormat(0x14, 0.4f, 10750),
			new VorbisFormat(0x24, 0.4f, 16000),
			new VorbisFormat(0x15, 0.5f, 12000),
			new VorbisFormat(0x25, 0.5f, 20000),
			new VorbisFormat(0x16, 0.6f, 13750),
			new VorbisFormat(0x26, 0.6f, 24000),
			new VorbisFormat(0x17, 0.7f, 15000),
			new VorbisFormat(0x27, 0.7f, 28000),
			new VorbisFormat(0x18, 0.8f, 17500),
			new VorbisFormat(0x28, 0.8f, 32000),
			new VorbisFormat(0x19, 0.9f, 20000),
			new VorbisFormat(0x29, 0.9f, 40000),
			new VorbisFormat(0x1a, 1.0f, 30000),
			new VorbisFormat(0x2a, 1.0f, 62500)
		};

		//
		// Speex public format list
		//
		static public SpeexFormat[] SpeexFormats = 
		{
			new SpeexFormat(0x00010, 268),
			new SpeexFormat(0x00110, 493),
			new SpeexFormat(0x00011, 493),
			new SpeexFormat(0x00111, 718),
			new SpeexFormat(0x00012, 743),
			new SpeexFormat(0x00112, 968),
			new SpeexFormat(0x00013, 1000),
			new SpeexFormat(0x00113, 1225),
			new SpeexFormat(0x00014, 1000),
			new SpeexFormat(0x00114, 1600),
			new SpeexFormat(0x00015, 1375),
			new SpeexFormat(0x00115, 2100),
			new SpeexFormat(0x00016, 1375),
			new SpeexFormat(0x00116, 2575),
			new SpeexFormat(0x00017, 1875),
			new SpeexFormat(0x00117, 2975),
			new SpeexFormat(0x00018, 1875),
			new SpeexFormat(0x00118, 3475),
			new SpeexFormat(0x00019, 2275),
			new SpeexFormat(0x00119, 4275),
			new SpeexFormat(0x0001A, 3075),
			new SpeexFormat(0x0011A, 5275)
		};

	}
}
