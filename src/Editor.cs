/*
 * Image data of the EPS barcode: the address as a QR code, in the colours given.
 */
using System;
using System.Text;
using adobe_color_picker_clone_part_1;
using QRCoder;

namespace MindFireForDesignerSettings
{
	public class Editor
	{
		/// <summary>
		/// Returns the hex data of a 49×49 CMYK image, rows from the top, 8 bits a component: the
		/// QR code of text at version 6 (41 modules) inside its 4-module quiet zone, a dark module
		/// in the stroke colour, a light one and the quiet zone in the background colour.
		/// </summary>
		public static string createPostScriptImageData(string text, AdobeColors.CMYK stroke, AdobeColors.CMYK background)
		{
			QRCodeData code = new QRCodeGenerator().CreateQrCode(text, QRCodeGenerator.ECCLevel.M, requestedVersion: 6);
			string dark = hexColor(stroke);
			string light = hexColor(background);
			StringBuilder data = new StringBuilder();
			foreach (System.Collections.BitArray row in code.ModuleMatrix)
			{
				for (int x = 0; x < row.Length; x++)
					data.Append(row[x] ? dark : light);
				data.Append(Environment.NewLine);
			}
			return data.ToString().TrimEnd();
		}

		private static string hexColor(AdobeColors.CMYK color)
		{
			return hexComponent(color.C) + hexComponent(color.M) + hexComponent(color.Y) + hexComponent(color.K);
		}

		private static string hexComponent(double value)
		{
			return ((int)Math.Round(value * 255)).ToString("X2");
		}
	}
}
