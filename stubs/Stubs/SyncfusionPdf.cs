/*
 * Stand-in for Syncfusion.Pdf and Syncfusion.Drawing (paid packages the registry here does not
 * serve): only the members PDFService calls. A loaded PDF's pages are copied into a new document
 * with PdfPig, and whatever was drawn on the bottom template is written on every page's footer
 * area in Helvetica, in the brush colour.
 */
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;
using Syncfusion.Drawing;
using Syncfusion.Pdf.Graphics;
using Syncfusion.Pdf.Parsing;

namespace Syncfusion.Drawing
{
	public readonly record struct SizeF(float Width, float Height);
	public readonly struct PointF
	{
		public PointF(float x, float y)
		{
			X = x;
			Y = y;
		}

		public float X { get; }
		public float Y { get; }
	}
	public readonly record struct RectangleF(float X, float Y, float Width, float Height);

	public readonly record struct Color(byte R, byte G, byte B)
	{
		public static Color Blue => new(0, 0, 255);
	}
}

namespace Syncfusion.Pdf.Parsing
{
	public sealed class PdfLoadedDocument : IDisposable
	{
		internal UglyToad.PdfPig.PdfDocument Document { get; }

		public PdfLoadedDocument(byte[] pdfData)
		{
			Document = UglyToad.PdfPig.PdfDocument.Open(pdfData);
		}

		public int PageCount => Document.NumberOfPages;

		public void Dispose() => Document.Dispose();
	}
}

namespace Syncfusion.Pdf.Graphics
{
	public enum PdfFontFamily
	{
		Helvetica
	}

	public sealed class PdfStandardFont
	{
		public PdfFontFamily FontFamily { get; }
		public float Size { get; }

		public PdfStandardFont(PdfFontFamily fontFamily, float size)
		{
			FontFamily = fontFamily;
			Size = size;
		}
	}

	public sealed class PdfSolidBrush
	{
		public Color Color { get; }

		public PdfSolidBrush(Color color)
		{
			Color = color;
		}
	}

	/// <summary>
	/// Records what is drawn, to be written when the document is saved.
	/// </summary>
	public sealed class PdfGraphics
	{
		internal List<(string Text, PdfStandardFont Font, PdfSolidBrush Brush, PointF Point)> Strings { get; } = new();

		public void DrawString(string text, PdfStandardFont font, PdfSolidBrush brush, PointF point) => Strings.Add((text, font, brush, point));
	}
}

namespace Syncfusion.Pdf
{
	public sealed class PdfMargins
	{
		public float Left { get; set; } = 40;
		public float Top { get; set; } = 40;
		public float Right { get; set; } = 40;
		public float Bottom { get; set; } = 40;
	}

	public sealed class PdfPageSettings
	{
		public PdfMargins Margins { get; } = new();
	}

	public sealed class PdfPageTemplateElement
	{
		public RectangleF Bounds { get; }
		public PdfGraphics Graphics { get; } = new();

		public PdfPageTemplateElement(RectangleF bounds)
		{
			Bounds = bounds;
		}
	}

	public sealed class PdfDocumentTemplate
	{
		public PdfPageTemplateElement? Bottom { get; set; }
	}

	public sealed class PdfPage
	{
		private readonly SizeF _clientSize;

		internal PdfPage(SizeF clientSize)
		{
			_clientSize = clientSize;
		}

		public SizeF GetClientSize() => _clientSize;
	}

	public sealed class PdfCompositeField
	{
		private readonly PdfStandardFont _font;
		private readonly PdfSolidBrush _brush;
		private readonly string _text;

		public RectangleF Bounds { get; set; }

		public PdfCompositeField(PdfStandardFont font, PdfSolidBrush brush, string text)
		{
			_font = font;
			_brush = brush;
			_text = text;
		}

		public void Draw(PdfGraphics graphics, PointF location) => graphics.DrawString(_text, _font, _brush, location);
	}

	public sealed class PdfDocument : IDisposable
	{
		private readonly List<(PdfLoadedDocument Source, int PageNumber)> _pages = new();

		public PdfPageSettings PageSettings { get; } = new();
		public PdfDocumentTemplate Template { get; } = new();
		public IReadOnlyList<PdfPage> Pages => _pages.Select(q =>
		{
			var page = q.Source.Document.GetPage(q.PageNumber);
			var margins = PageSettings.Margins;
			return new PdfPage(new SizeF((float)page.Width - margins.Left - margins.Right, (float)page.Height - margins.Top - margins.Bottom));
		}).ToList();

		public void Append(PdfLoadedDocument document)
		{
			for (var i = 1; i <= document.PageCount; i++)
			{
				_pages.Add((document, i));
			}
		}

		/// <summary>
		/// The bottom template sits in the page's bottom margin; a point drawn at (x, y) in it is
		/// x from the page's left edge and y below the top of that margin.
		/// </summary>
		public void Save(Stream stream)
		{
			var builder = new PdfDocumentBuilder();
			var helvetica = builder.AddStandard14Font(Standard14Font.Helvetica);
			foreach (var (source, pageNumber) in _pages)
			{
				var page = builder.AddPage(source.Document, pageNumber);
				var footer = Template.Bottom;
				if (footer == null)
				{
					continue;
				}
				foreach (var (text, font, brush, point) in footer.Graphics.Strings)
				{
					page.SetTextAndFillColor(brush.Color.R, brush.Color.G, brush.Color.B);
					page.AddText(text, font.Size, new PdfPoint(point.X, footer.Bounds.Height - point.Y - font.Size), helvetica);
				}
			}
			var bytes = builder.Build();
			stream.Write(bytes, 0, bytes.Length);
		}

		public void Dispose()
		{
		}
	}
}

namespace Syncfusion.Licensing
{
	/// <summary>
	/// Stand-in for Syncfusion.Licensing: records the key it is given and validates none.
	/// </summary>
	public static class SyncfusionLicenseProvider
	{
		public static string? RegisteredLicenseKey { get; private set; }

		public static void RegisterLicense(string licenseKey) => RegisteredLicenseKey = licenseKey;
	}
}
