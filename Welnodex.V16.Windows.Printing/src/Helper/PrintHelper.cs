/*
 * Static drawing routines that build the common frame of a printout: a colored side bar with an
 * arrow and a logo, a title header, a footer with the print time and page number, a customer block
 * and a signature line. Each routine writes straight into the caller's DrawingContext using fixed
 * margins. Most of them take and return a vertical position, so callers can chain them down the
 * page. The two MakeFormattedText overloads produce all text in one typeface, in black, for the
 * current culture. Callers draw the background first, since later shapes paint over earlier ones.
 */
using System;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Documents;
using Welnodex.V16.Core.Interfaces.Common;
using Welnodex.V16.Windows.PresentationUtility.Helpers;
using MediaColor = System.Windows.Media.Color;
using Graphics = System.Windows.Media;
using Welnodex.V16.Windows.PresentationUtility.Localization.Service;

namespace Welnodex.V16.Windows.Printing.Helper
{
    public static class PrintHelper
    {
        private const int TOP_MARGIN = 40;
        private const int LEFT_MARGIN = 40;
        private const int RIGHT_MARGIN = 40;
        private const int BOTTOM_MARGIN = 40;
        private const float DISTANCE_BETWEEN_TEXT = 12f;
        private const float DISTANCE_TO_PAGE_HEADER = 30f;
        private const float DATA_DISTANCE_TO_LEFT_MARGIN = 6f;
        private const float LEFT_MARGIN_WIDTH = 12f;
        private const float LEFT_MARGIN_DISTANCE = 12f;
        private const float FOOTER_HEIGHT = 10f;
        private const float HSPACE_BEFORE_SIGNATURE = 100f;
        private const float DISTANCE_SIGNATURE_DATE = 60f;
        private const float LENGTH_SIGNATURE_LINE = 180f;
        private const float LENGTH_DATE_LINE = 100f;
        private const float SIGNATURE_HEIGHT = 15f;
        private const string TYPE_FACE = "Helvetica Neue LT Std";

        public static float PrintPageBackground(Graphics::DrawingContext dc, float currentY, Size pageSize)
        {
            var welnodexColor = MediaColor.FromArgb(0xff, 0x86, 0x1f, 0x41);
            var grayishColo = MediaColor.FromArgb(0xff, 0x63, 0x66, 0x6a);

            // The logo is read from the Styles folder beside the application. If the file is
            // absent, no logo is drawn, currentY is returned unchanged and the arrow stays at y
            // 50.
            string fileName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"Styles\logo.png");
            int yPosArrow = 50;
            Graphics::Pen pen = new Graphics::Pen(new Graphics::SolidColorBrush(grayishColo), 1.0);

            if (File.Exists(fileName))
            {
                var logo = new Graphics::Imaging.BitmapImage(new Uri(fileName, UriKind.Absolute));
                // Scales the logo to 150 units wide, keeping its aspect ratio.
                double factor = 150 / logo.Width;
                dc.DrawImage(logo, new Rect(new Point(LEFT_MARGIN + LEFT_MARGIN_WIDTH + LEFT_MARGIN_DISTANCE, TOP_MARGIN),
                    new Point(LEFT_MARGIN + LEFT_MARGIN_WIDTH + LEFT_MARGIN_DISTANCE + factor * logo.Width, TOP_MARGIN + factor * logo.Height)));
                currentY += (float)(factor * logo.Height) + 20; // 20 height of points space header
                // Example: a 300 × 100 logo gives a factor of 0.5 and a 150 × 50 image. currentY
                // becomes 40 + 50 + 20 = 110, and the arrow top is (int)(40 + 16.67) - 4 = 52,
                // about a third of the way down the logo.
                yPosArrow = (int)(TOP_MARGIN + factor * logo.Height / 3) - 4;
            }
            // The side bar runs from the top margin to the bottom margin and spans x 40 to 52,
            // whether or not a logo is drawn.
            dc.DrawRectangle(new Graphics::SolidColorBrush(welnodexColor), pen,
                new Rect(new Point(LEFT_MARGIN, TOP_MARGIN), new Point(LEFT_MARGIN + LEFT_MARGIN_WIDTH, pageSize.Height - BOTTOM_MARGIN)));

            // A 10-unit-tall triangle starts one unit left of the bar and points right to x 50. It
            // is filled white with no outline, so it shows as a notch cut into the bar.
            var geometry = CreateTriangleGeometry(
                new Point(LEFT_MARGIN - 1, yPosArrow),
                new Point(LEFT_MARGIN - 1, yPosArrow + 10),
                new Point(LEFT_MARGIN + 10, yPosArrow + 5));

            dc.DrawGeometry(Graphics::Brushes.White, null, geometry);
            return currentY;
        }

        /// <summary>
        ///  create a triangle geometry
        /// </summary>
        /// <param name="point1"></param>
        /// <param name="point2"></param>
        /// <param name="point3"></param>
        /// <returns></returns>
        private static Graphics::PathGeometry CreateTriangleGeometry(Point point1, Point point2, Point point3)
        {
            // The figure starts at point1, and a polyline adds the other two corners. Closing the
            // figure supplies the third edge back to point1.
            Graphics::PathFigure pathFigure = new Graphics::PathFigure();
            pathFigure.StartPoint = point1;

            Point[] points = { point2, point3 };
            pathFigure.Segments.Add(new Graphics::PolyLineSegment(points, true));

            Graphics::PathGeometry triangleGeo = new Graphics::PathGeometry();
            // The IsClosed and IsFilled settings below still take effect after this add, because
            // the geometry holds this same figure object.
            triangleGeo.Figures.Add(pathFigure);

            // close path
            pathFigure.IsClosed = true;
            pathFigure.IsFilled = true;

            return triangleGeo;
        }

        public static float PrintPageHeader(Graphics::DrawingContext dc, float currentY, Size pageSize, string title)
        {
            // title is a resource key, not display text; it is looked up in MainResource.
            var localTitle = ResourceManagerService.GetLocalizedString("MainResource", title);
            int headerFontSize = 16;
            var drawText = MakeFormattedText(localTitle, TYPE_FACE, headerFontSize, FontWeights.Bold);
            dc.DrawText(drawText, new Point(LEFT_MARGIN + LEFT_MARGIN_WIDTH + LEFT_MARGIN_DISTANCE, currentY));

            // Moves past the 16-point title by a fixed 24 units. The separator is drawn there, and
            // that position is returned.
            currentY += 24f;

            // header seperator line
            dc.DrawLine(new Graphics::Pen(Graphics::Brushes.Black, 1), new Point(LEFT_MARGIN + LEFT_MARGIN_WIDTH, currentY), new Point(pageSize.Width - RIGHT_MARGIN, currentY));

            return currentY;
        }

        public static float PrintPageFooter(Graphics::DrawingContext dc, Size pageSize, bool printPageNumber, int pageNumber = 1, int pageCount = 1)
        {
            // The separator sits 10 units above the bottom margin. Text is drawn with its top on
            // the line, so it hangs below it into that 10-unit band.
            var printPosY = (float)pageSize.Height - BOTTOM_MARGIN - FOOTER_HEIGHT;
            // footer seperator line
            dc.DrawLine(new Graphics::Pen(Graphics::Brushes.Black, 1), new Point(LEFT_MARGIN + LEFT_MARGIN_WIDTH, printPosY), new Point(pageSize.Width - RIGHT_MARGIN, printPosY));

            // The print time is the short date plus zero-padded 24-hour hours and minutes, read
            // from the clock when the page is drawn.
            string drawString = string.Format("{0} {1:00}:{2:00}", DateTime.Now.ToShortDateString(), DateTime.Now.Hour, DateTime.Now.Minute);
            int fontSize = 8;
            var drawText = MakeFormattedText(drawString, TYPE_FACE, fontSize);
            dc.DrawText(drawText, new Point(LEFT_MARGIN + LEFT_MARGIN_WIDTH + LEFT_MARGIN_DISTANCE, printPosY));
            if (printPageNumber)
            {
                var pageLabel = ResourceManagerService.GetLocalizedString("MainResource", "page");
                // pageNumber is zero-based, hence the + 1. With a positive pageCount, the label
                // becomes "n/count".
                drawString = string.Format("{0} {1}", pageLabel, pageNumber + 1);
                if (pageCount > 0)
                {
                    drawString = string.Format("{0} {1}/{2}", pageLabel, pageNumber + 1, pageCount);
                }

                drawText = MakeFormattedText(drawString, TYPE_FACE, fontSize);
                // Right-aligned by subtracting the text width from the right margin edge.
                dc.DrawText(drawText, new Point(pageSize.Width - RIGHT_MARGIN - drawText.Width, printPosY));
            }
            // Returns the separator's y position, which callers can use as the lower limit for
            // content.
            return printPosY;
        }

        public static float PrintCustomerData(Graphics::DrawingContext dc, float currentY, Size pageSize, ICustomerInfo customerInfo)
        {
            currentY += DISTANCE_TO_PAGE_HEADER;
            int fontSize = 12;
            // The usable width between the indent and the right margin. With a page width of 816
            // it is 816 - 104 = 712, and it is applied to the address and the additional info so
            // they wrap.
            var textWidth = pageSize.Width - LEFT_MARGIN - RIGHT_MARGIN - LEFT_MARGIN_WIDTH - LEFT_MARGIN_DISTANCE;
            // The spacing below is always computed from drawText, so when no customer number is
            // printed, the gap uses this empty text's height.
            var drawText = MakeFormattedText(string.Empty, TYPE_FACE, fontSize);

            if (!string.IsNullOrEmpty(customerInfo.CustomerNumber))
            {
                drawText = MakeFormattedText(string.Format("{0}:  {1}",
                    ResourceManagerService.GetLocalizedString("MainResource", "customerNumber"), customerInfo.CustomerNumber),
                    TYPE_FACE, fontSize, FontWeights.Bold);
                dc.DrawText(drawText, new Point(LEFT_MARGIN + LEFT_MARGIN_WIDTH + LEFT_MARGIN_DISTANCE, currentY));
            }

            var drawString = string.Format("{0}", customerInfo.CustomerName);
            // The name line moves down by the number line's height plus 12, whether or not a
            // number was drawn.
            currentY += (float)drawText.Height + DISTANCE_BETWEEN_TEXT;
            drawText = MakeFormattedText(drawString, TYPE_FACE, fontSize, FontWeights.Bold);
            dc.DrawText(drawText, new Point(LEFT_MARGIN + LEFT_MARGIN_WIDTH + LEFT_MARGIN_DISTANCE, currentY));

            drawString = string.Format("{0}", customerInfo.CustomerAddress);
            currentY += (float)drawText.Height;
            drawText = MakeFormattedText(drawString, TYPE_FACE, fontSize, FontWeights.Bold);
            // With MaxTextWidth set, Height covers all wrapped lines, so the next line lands below
            // the whole address.
            drawText.MaxTextWidth = textWidth;
            dc.DrawText(drawText, new Point(LEFT_MARGIN + LEFT_MARGIN_WIDTH + LEFT_MARGIN_DISTANCE, currentY));

            drawString = string.Format("{0}", customerInfo.CustomerAdditionalInfo);
            currentY += (float)drawText.Height + DISTANCE_BETWEEN_TEXT;
            drawText = MakeFormattedText(drawString, TYPE_FACE, fontSize, FontWeights.Bold);
            drawText.MaxTextWidth = textWidth;
            dc.DrawText(drawText, new Point(LEFT_MARGIN + LEFT_MARGIN_WIDTH + LEFT_MARGIN_DISTANCE, currentY));
            // Returns the position below the additional info.
            return currentY += (float)drawText.Height;
        }

        public static bool PrintSignatureField(Graphics::DrawingContext dc, float currentY, Size pageSize)
        {
            bool endOfPage = false;
            // The field needs room above the footer band. For a page height of 1056, the line must
            // lie at or above 1056 - 40 - 10 - 15 = 991 once these 100 units are added, or nothing
            // is drawn.
            currentY += HSPACE_BEFORE_SIGNATURE; // horizontal space before signatur field

            // check for end of page
            if ((int)currentY > pageSize.Height - BOTTOM_MARGIN - FOOTER_HEIGHT - SIGNATURE_HEIGHT)
            {
                // Returning true tells the caller that the signature did not fit on this page and
                // was not drawn.
                endOfPage = true;
            }
            else
            {   // draw signature field
                int fontSize = 10;
                // The date line starts 6 units further in than the text indent, at x 70. The
                // signature line follows at 70 + 100 + 60 = 230 and runs 180 units.
                float dateX = LEFT_MARGIN + LEFT_MARGIN_WIDTH + LEFT_MARGIN_DISTANCE + DATA_DISTANCE_TO_LEFT_MARGIN;
                float signatureX = dateX + LENGTH_DATE_LINE + DISTANCE_SIGNATURE_DATE;
                dc.DrawLine(new Graphics::Pen(Graphics::Brushes.Black, 1), new Point(dateX, currentY), new Point(dateX + LENGTH_DATE_LINE, currentY));
                var drawString = string.Format("{0}",
                    ResourceManagerService.GetLocalizedString("MainResource", "date"));

                var drawText = MakeFormattedText(drawString, TYPE_FACE, fontSize);
                // Labels are drawn with their top on the line, so each caption sits just below its
                // line.
                dc.DrawText(drawText, new Point(dateX, currentY));

                dc.DrawLine(new Graphics::Pen(Graphics::Brushes.Black, 1), new Point(signatureX, currentY), new Point(signatureX + LENGTH_SIGNATURE_LINE, currentY));
                drawString = string.Format("{0}",
                    ResourceManagerService.GetLocalizedString("MainResource", "signature"));

                drawText = MakeFormattedText(drawString, TYPE_FACE, fontSize);
                dc.DrawText(drawText, new Point(signatureX, currentY));
            }
            return endOfPage;
        }

        public static Graphics::FormattedText MakeFormattedText(string drawString, string typeFace, int fontSize, FontWeight fontWeight)
        {
            // The weight is applied to the whole text after it is built.
            var ft = MakeFormattedText(drawString, typeFace, fontSize);
            ft.SetFontWeight(fontWeight);
            return ft;
        }

        public static Graphics::FormattedText MakeFormattedText(string drawString, string typeFace, int fontSize)
        {
            // The face is looked up by family name. All text is black, left-to-right and formatted
            // for the current culture.
            var typeface = new Graphics::Typeface(typeFace);
            return new Graphics::FormattedText(drawString, CultureInfo.CurrentCulture, System.Windows.FlowDirection.LeftToRight, typeface, fontSize, Graphics::Brushes.Black);
        }
    }
}
