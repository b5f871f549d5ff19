/*
 * Pins the byte layout of DataConvertLibrary: two-register values put the low word first with each
 * word big-endian, and text swaps the two bytes inside each word.
 */
using Xunit;

namespace DorveLia.Tests
{
	public class ConvertTests
	{
		private readonly DataConvertLibrary Convert = new DataConvertLibrary();

		[Fact]
		public void Two_register_values_are_low_word_first()
		{
			byte[] Float = Convert.FloatToByte(1.5f);
			// 1.5f is 0x3FC00000, so the low word 0x0000 goes first, then 0x3FC0.
			Assert.Equal(new byte[]{ 0x00, 0x00, 0x3F, 0xC0 }, Float);
			Assert.Equal(1.5f, Convert.ByteToFloat(new byte[]{ 9, 9, 0x00, 0x00, 0x3F, 0xC0 }, 2));

			Assert.Equal(new byte[]{ 0x56, 0x78, 0x12, 0x34 }, Convert.DecimaToByte(0x12345678));
			Assert.Equal(0x12345678, Convert.ByteToDecimal(new byte[]{ 0x56, 0x78, 0x12, 0x34 }, 0));
			Assert.Equal(-2, Convert.ByteToDecimal(Convert.DecimaToByte(-2), 0));
		}

		[Fact]
		public void Text_and_16_bit_values()
		{
			Assert.Equal("ABCD", Convert.ByteToText(new byte[]{ (byte)'x', (byte)'B', (byte)'A', (byte)'D', (byte)'C' }, 1, 5));
			Assert.Equal("AB\u0014C", Convert.ByteToText(new byte[]{ (byte)'B', (byte)'A', (byte)'C' }, 0, 3));
			// The first byte is the high byte and the result is unsigned: 0x01,0x02 gives 0x0102,
			// which is 258.
			Assert.Equal(258, Convert.ByteToInt16(0x01, 0x02));
			Assert.Equal(65535, Convert.ByteToInt16(0xFF, 0xFF));
			// Bits above 16 are dropped: 0x51234 keeps 0x1234.
			Assert.Equal(new byte[]{ 0x12, 0x34 }, Convert.WordToByte(0x51234));
			Assert.Equal(new byte[]{ 2, 1 }, Convert.ByteSwap(new byte[]{ 1, 2 }));
		}
	}
}
