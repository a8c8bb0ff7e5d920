/*
 * Encodes 16-bit PCM samples into 16-byte ADPCM blocks of 28 samples each, after a zeroed 16-byte
 * leading block. For every block, FindPredictor tries five fixed second-order filters and keeps
 * the one with the smallest peak residual plus a shift, then Quantize scales, rounds and clamps
 * each residual so its top four bits carry the sample. Both steps keep running state across blocks
 * in instance fields (history1/history2 and error1/error2), so one encoder must process a stream's
 * blocks in order, and a new instance starts from zero state. Calling Encode with a null
 * destination only reports the size needed.
 */
namespace App.Models
{
	internal sealed class AdpcmEncoder
	{
		/// <summary>
		/// Each block is a predictor/shift byte, a flag byte and 28 four-bit codes packed into 14
		/// bytes, giving 16 bytes.
		/// </summary>
		public const int SamplesPerBlock = 28;
		public const int BytesPerBlock = 16;
		public const uint DefaultFlags = 0u;
		public const int InitialValue = 0;
		public const uint DefaultMode = 0u;
		public const uint DefaultOffset = 0u;
		public const int ReservedIndex = 0;
		public const int ReservedCount = 0;
		/// <summary>
		/// Nonzero gives the first block flag 2 instead of 6 and stops the end flag 3 from being
		/// written.
		/// </summary>
		private int loopMode;
		private int predictIndex;
		private int shiftFactor;
		/// <summary>
		/// Scratch buffers reused for every block: FindPredictor fills predictedSamples, and
		/// Quantize turns it into packedSamples.
		/// </summary>
		private double[] predictedSamples = new double[28];
		/// <summary>
		/// Quantization errors of the two previous samples, fed back into the next residual by
		/// Quantize.
		/// </summary>
		private double error1;
		private double error2;
		/// <summary>
		/// Last two clipped input samples of the previous block; every filter trial in
		/// FindPredictor starts from them.
		/// </summary>
		private double history1;
		private double history2;
		private ushort[] packedSamples = new ushort[28];
		/// <summary>
		/// Filter coefficients for the previous and second-previous value; entry 0 is zero in both,
		/// so filter 0 passes samples through unchanged.
		/// </summary>
		private static double[] coefficientsA;
		private static double[] coefficientsB;
		public unsafe void FillBytes(void* destination, byte value, uint count)
		{
			byte* ptr = (byte*)destination;
			long i = 0L;
			while ((ulong)i < (ulong)count)
			{
				ptr += 1;
				*(ptr - 1) = value;
				i += 1L;
			}
		}
		/// <summary>
		/// Reads source as 16-bit signed samples whatever bitsPerSample is; bitsPerSample only sets
		/// the sample count and is echoed back as outputFormat.
		/// </summary>
		private unsafe int Encode(byte[] source, uint sourceSize, uint bitsPerSample, byte[] destination, uint destinationSize, out uint outputSize, out uint outputFormat)
		{
			int result;
			fixed (byte* sourcePtr = &source[0])
			{
				fixed (byte* destinationPtr = destination)
				{
					uint encodedSamples = 0u;
					byte blockFlags;
					// Flag byte for the first block: 2 when looping, otherwise 6.
					if (this.loopMode > 0)
					{
						blockFlags = 2;
					}
					else
					{
						blockFlags = 6;
					}
					// Example: 100 source bytes at 16 bits give 50 samples, so ceil(50/28) = 2
					// blocks and 2*16 + 16 = 48 bytes, including the leading block.
					uint totalSamples = sourceSize * 8u / bitsPerSample;
					uint requiredSize = (totalSamples + 28u - 1u) / 28u * 16u + 16u;
					if (destination == null)
					{
						outputFormat = 0u;
						outputSize = requiredSize;
						result = 0;
					}
					else
					{
						uint blockCount = totalSamples / 28u;
						uint remainder = totalSamples % 28u;
						short* input = (short*)sourcePtr;
						byte* output = destinationPtr;
						this.FillBytes((void*)output, 0, 16u);
						output += BytesPerBlock;
						while (blockCount > 0u)
						{
							this.FindPredictor(input, this.predictedSamples, out this.predictIndex, out this.shiftFactor, 1u);
							this.Quantize(this.predictedSamples, this.packedSamples, this.predictIndex, this.shiftFactor);
							*output = (byte)(this.predictIndex << 4 | this.shiftFactor);
							// Without looping and with no partial tail, the last full block gets
							// flag 3.
							if (remainder == 0u && blockCount == 1u && this.loopMode == 0)
							{
								blockFlags = 3;
							}
							output[1] = blockFlags;
							byte* packed = output + 2;
							fixed (ushort* nibbles = &this.packedSamples[0])
							{
								int index = 0;
								int remaining = 28;
								// Each byte takes the top four bits of sample i in its low nibble
								// and of sample i+1 in its high nibble, filling bytes 2 to 15.
								while (remaining > 0)
								{
									*packed = (byte)(nibbles[index] >> 12 & 15 | (nibbles[index + 1] >> 8 & 240));
									remaining -= 2;
									index += 2;
									packed++;
								}
							}
							// Every later block uses flag 2 unless it is the final one.
							blockFlags = 2;
							blockCount -= 1u;
							input += 28;
							output += BytesPerBlock;
							encodedSamples += 28u;
						}
						if (remainder != 0u)
						{
							// The tail is zero-padded to 28 samples so the same predictor and
							// quantizer apply; a remainder of 5 encodes 5 real samples and 23
							// zeros.
							short[] padded = new short[28];
							fixed (short* paddedPtr = &padded[0])
							{
								for (int i = 0; i < (int)remainder; i++)
								{
									paddedPtr[i] = input[i];
								}
								this.FindPredictor(paddedPtr, this.predictedSamples, out this.predictIndex, out this.shiftFactor, 1u);
								this.Quantize(this.predictedSamples, this.packedSamples, this.predictIndex, this.shiftFactor);
							}
							*output = (byte)(this.predictIndex << 4 | this.shiftFactor);
							// With looping, this block's flag byte is not written here.
							if (this.loopMode == 0)
							{
								output[1] = 3;
							}
							byte* packedTail = output + 2;
							fixed (ushort* tailNibbles = &this.packedSamples[0])
							{
								int index = 0;
								int remaining = 28;
								while (remaining > 0)
								{
									*packedTail = (byte)(tailNibbles[index] >> 12 & 15 | (tailNibbles[index + 1] >> 8 & 240));
									remaining -= 2;
									index += 2;
									packedTail++;
								}
							}
							output += BytesPerBlock;
						}
						outputFormat = bitsPerSample;
						// Reports the caller's destinationSize, not the number of bytes written.
						outputSize = destinationSize;
						result = 0;
					}
				}
			}
			return result;
		}
		/// <summary>
		/// Reads 28 samples spaced stride shorts apart. Each trial restarts from history1/history2,
		/// so the stored history ends up as the block's last two clipped samples whichever filter
		/// wins.
		/// </summary>
		private unsafe void FindPredictor(short* samples, double[] output, out int predictor, out int shift, uint stride)
		{
			double[] predictions = new double[140];
			double minPeak = 10000000000.0;
			double[] peaks = new double[5];
			double previous1 = this.history1;
			double previous2 = this.history2;
			predictor = 0;
			for (int i = 0; i < 5; i++)
			{
				peaks[i] = 0.0;
				previous1 = this.history1;
				previous2 = this.history2;
				for (int j = 0; j < 28; j++)
				{
					double sample = (double)(*(short*)((byte*)samples + (long)j * (long)stride * 2L));
					if (sample > 30719.0)
					{
						sample = 30719.0;
					}
					if (sample < -30720.0)
					{
						sample = -30720.0;
					}
					double predicted = sample + previous1 * AdpcmEncoder.coefficientsA[i] + previous2 * AdpcmEncoder.coefficientsB[i];
					predictions[j + i * 28] = predicted;
					double magnitude = predicted;
					if (magnitude < 0.0)
					{
						magnitude = -magnitude;
					}
					if (magnitude > peaks[i])
					{
						peaks[i] = magnitude;
					}
					previous2 = previous1;
					previous1 = sample;
				}
				// Keeps the filter with the smallest peak; once that peak is 7 or less, the search
				// stops and filter 0 is used instead.
				if (peaks[i] < minPeak)
				{
					minPeak = peaks[i];
					predictor = i;
				}
				if (minPeak <= 7.0)
				{
					predictor = 0;
					break;
				}
			}
			this.history1 = previous1;
			this.history2 = previous2;
			for (int j = 0; j < 28; j++)
			{
				output[j] = predictions[j + predictor * 28];
			}
			// Picks the largest shift that keeps the peak in range. A peak of 20000 hits at mask
			// 16384, giving shift 0; a peak of 100 first hits at mask 64, giving shift 8; a peak
			// of 0 runs out at 12.
			int peak = (int)minPeak;
			int mask = 16384;
			for (shift = 0; shift < 12; shift++)
			{
				if ((mask & peak + (mask >> 3)) != 0)
				{
					break;
				}
				mask >>= 1;
			}
		}
		/// <summary>
		/// Adds error feedback, scales by 2^shift, rounds to a multiple of 4096 so only the top
		/// nibble survives, then clamps to 16 bits. Example: value 100 with shift 8 gives 25600,
		/// which becomes 24576 after adding 2048 and masking (nibble 6); shifted back that is 96,
		/// so error1 becomes -4.
		/// </summary>
		private void Quantize(double[] input, ushort[] output, int predictor, int shift)
		{
			for (int i = 0; i < 28; i++)
			{
				double value = input[i] + this.error1 * AdpcmEncoder.coefficientsA[predictor] + this.error2 * AdpcmEncoder.coefficientsB[predictor];
				int quantized = (int)(value * (double)(1 << shift)) + 2048 & -4096;
				if (quantized > 32767)
				{
					quantized = 32767;
				}
				if (quantized < -32768)
				{
					quantized = -32768;
				}
				output[i] = (ushort)((short)quantized);
				quantized >>= shift;
				this.error2 = this.error1;
				this.error1 = (double)quantized - value;
			}
		}
		static AdpcmEncoder()
		{
			double[] array = new double[5];
			array[1] = -0.9375;
			array[2] = -1.796875;
			array[3] = -1.53125;
			array[4] = -1.90625;
			AdpcmEncoder.coefficientsA = array;
			double[] array2 = new double[5];
			array2[2] = 0.8125;
			array2[3] = 0.859375;
			array2[4] = 0.9375;
			AdpcmEncoder.coefficientsB = array2;
		}
	}
}
