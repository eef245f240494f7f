/*
 * Colour types of the EPS barcode: a CMYK colour with each component from 0 to 1.
 */
namespace adobe_color_picker_clone_part_1
{
	public class AdobeColors
	{
		public class CMYK
		{
			public double C;
			public double M;
			public double Y;
			public double K;
		}
	}
}
