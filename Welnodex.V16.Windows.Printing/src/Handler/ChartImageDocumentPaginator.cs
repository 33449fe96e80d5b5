/*
 * Renders a single printed page that shows a chart image beneath the shared page frame, the
 * customer block and one row of chart parameters. A caller sets PageSize, ChartImage,
 * ChartParameters and TimerSettings before printing. GetPage then opens a DrawingVisual, and
 * PrintAll draws into it from top to bottom. Each drawing step takes the current vertical position
 * and returns the position below what it drew, so the sections stack in call order. The frame
 * pieces come from PrintHelper; the parameter row and the scaled image are drawn here.
 */
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Welnodex.V16.Core.Interfaces.Common;
using Welnodex.V16.Core.Interfaces.Helper;
using Welnodex.V16.Windows.Printing.Helper;

namespace Welnodex.V16.Windows.Printing.Handler
{
    public class ChartImageDocumentPaginator : DocumentPaginator
    {
        /// <summary>
        /// Starts empty, so callers assign PageSize before rendering. Every layout width and the
        /// footer position are taken from it.
        /// </summary>
        private Size _pageSize = new Size(0, 0);

        private const int TOP_MARGIN = 40;
        private const int LEFT_MARGIN = 40;
        private const int RIGHT_MARGIN = 40;
        private const float DISTANCE_TO_CHART = 12f;
        private const float DISTANCE_TO_PAGE_HEADER = 30f;
        private const float LEFT_MARGIN_WIDTH = 12f;
        private const float LEFT_MARGIN_DISTANCE = 12f;
        private const string TYPE_FACE = "Helvetica Neue LT Std";
        /// <summary>
        /// The image's aspect ratio sets the printed image height.
        /// </summary>
        public BitmapImage ChartImage { get; set; }
        public ChartParameter ChartParameters { get; set; }
        /// <summary>
        /// Supplies the customer block, the channel names looked up by index, and the first weekday
        /// used for week numbers.
        /// </summary>
        public ITimerSettings TimerSettings { get; set; }

        public override bool IsPageCountValid
        {
            get { return true; }
        }

        /// <summary>
        /// The whole layout fits on one page, so the count is fixed and GetPage draws the same
        /// content for any pageNumber.
        /// </summary>
        public override int PageCount
        {
            get { return 1; }
        }

        public override Size PageSize
        {
            get { return this._pageSize; }
            set { this._pageSize = value; }
        }

        public override IDocumentPaginatorSource Source
        {
            get { return null; }
        }
        public override DocumentPage GetPage(int pageNumber)
        {
            var visual = new DrawingVisual();

            // Retrieve the DrawingContext in order to create new drawing content
            using (var dc = visual.RenderOpen())
            {
                PrintAll(dc);
            }

            // The bleed box and the content box both equal the full page rectangle.
            return new DocumentPage(visual, this._pageSize, new Rect(this._pageSize), new Rect(this._pageSize));
        }

        /// <summary>
        /// makes full printable page
        /// </summary>
        /// <param name="dc">current drawing context</param>
        private void PrintAll(DrawingContext dc)
        {
            // 40 matches the top margin. When a logo is drawn, the background call returns a
            // position below it.
            float currentY = 40;
            currentY = PrintHelper.PrintPageBackground(dc, currentY, this.PageSize);
            var backgroundY = currentY;

            currentY = PrintHelper.PrintPageHeader(dc, currentY, this.PageSize, "charts");

            // The footer's return value is replaced by the next step; only its drawing matters
            // here.
            currentY = PrintHelper.PrintPageFooter(dc, this.PageSize, false);

            // Rewinding to the position under the logo starts the customer block level with the
            // header title. PrintCustomerData's own 30-unit gap then clears the header's 24-unit
            // title height and its separator.
            currentY = backgroundY;
            currentY = PrintHelper.PrintCustomerData(dc, currentY, this.PageSize, TimerSettings.CustomerInfo);
            currentY = PrintChartParameters(dc, currentY, ChartParameters);
            currentY = PrintChartImage(dc, currentY, ChartImage);

            var page1Complete = PrintHelper.PrintSignatureField(dc, currentY, this.PageSize);
        }

        private float PrintChartImage(DrawingContext dc, float currentY, BitmapImage chartImage)
        {
            currentY += DISTANCE_TO_CHART;
            // The indent is 24 units right of the left margin: past the 12-unit colored bar plus a
            // 12-unit gap, the same indent PrintHelper uses.
            float posX = LEFT_MARGIN + LEFT_MARGIN_WIDTH + LEFT_MARGIN_DISTANCE;

            var imageWidth = this.PageSize.Width - RIGHT_MARGIN - posX;
            // Keeps the image's aspect ratio at full text width. Example: a page width of 816
            // gives posX 64 and an image width of 712, so an 800 × 400 image prints 356 units
            // tall.
            var imageHeight = chartImage.Height / chartImage.Width * imageWidth;

            dc.DrawImage(ChartImage, new Rect(new Point(posX, currentY), new Point(posX + imageWidth, currentY + imageHeight)));

            return currentY += (float)imageHeight;
        }

        private float PrintChartParameters(DrawingContext dc, float currentY, ChartParameter parameters)
        {
            // The labels lie in one row. Each entry found is drawn at posX, posX then moves right
            // by its width, and the trailing tabs pad the gap before the next label. Missing keys
            // are skipped without leaving space.
            currentY += DISTANCE_TO_PAGE_HEADER;
            float posX = LEFT_MARGIN + LEFT_MARGIN_WIDTH + LEFT_MARGIN_DISTANCE;
            int fontSize = 12;
            var drawText = PrintHelper.MakeFormattedText(string.Empty, TYPE_FACE, fontSize);
            object data = null;
            // The channel value is used as an index into TimerSettings.Channels to print that
            // channel's name.
            if (parameters.Data.TryGetValue(ChartParameterType.Channel, out data))
            {
                drawText = PrintHelper.MakeFormattedText(string.Format("{0}: {1}\t\t", PresentationUtility.Localization.Service.ResourceManagerService.GetLocalizedString("MainResource", "channel"), TimerSettings.Channels[(int)data].Name), TYPE_FACE, fontSize, FontWeights.Bold);
                dc.DrawText(drawText, new Point(posX, currentY));
                posX += (float)drawText.Width;
            }
            if (parameters.Data.TryGetValue(ChartParameterType.Year, out data))
            {
                drawText = PrintHelper.MakeFormattedText(string.Format("{0}: {1}\t\t", PresentationUtility.Localization.Service.ResourceManagerService.GetLocalizedString("MainResource", "year"), ((System.DateTime)data).Year), TYPE_FACE, fontSize, FontWeights.Bold);
                dc.DrawText(drawText, new Point(posX, currentY));
                posX += (float)drawText.Width;
            }
            if (parameters.Data.TryGetValue(ChartParameterType.Week, out data))
            {
                drawText = PrintHelper.MakeFormattedText(string.Format("{0}: {1}\t\t", PresentationUtility.Localization.Service.ResourceManagerService.GetLocalizedString("MainResource", "week"), GetWeekString((System.DateTime)data)), TYPE_FACE, fontSize, FontWeights.Bold);
                dc.DrawText(drawText, new Point(posX, currentY));
                posX += (float)drawText.Width;
            }
            if (parameters.Data.TryGetValue(ChartParameterType.Day, out data))
            {
                drawText = PrintHelper.MakeFormattedText(string.Format("{0}: {1}\t\t",
                    PresentationUtility.Localization.Service.ResourceManagerService.GetLocalizedString("MainResource", "day"),
                    ((System.DateTime)data).ToShortDateString()), TYPE_FACE, fontSize, FontWeights.Bold);
                dc.DrawText(drawText, new Point(posX, currentY));
                posX += (float)drawText.Width;
            }

            // The row height is that of the last text built, or of the empty text when no key was
            // present.
            return currentY += (float)drawText.Height;
        }

        private string GetWeekString(System.DateTime date)
        {
            // Only the de-DE culture gets a calendar week label. It is computed with
            // CalendarWeekRule.FirstDay and the configured first weekday cast to DayOfWeek.
            if (System.Globalization.CultureInfo.CurrentCulture.Name == "de-DE" && System.Globalization.DateTimeFormatInfo.CurrentInfo != null)
            {
                var currentWeekNumber = System.Globalization.DateTimeFormatInfo.CurrentInfo.Calendar.GetWeekOfYear(date, System.Globalization.CalendarWeekRule.FirstDay, (System.DayOfWeek)TimerSettings.FirstDayOfWeek);
                return ("KW ") + currentWeekNumber.ToString() + (", ") + date.Year.ToString();
            }
            else
            {
                // Other cultures show the seven days from date through date plus six as a range of
                // short dates.
                return date.ToShortDateString() + " - " + date.AddDays(6).ToShortDateString();
            }
        }

    }
}
