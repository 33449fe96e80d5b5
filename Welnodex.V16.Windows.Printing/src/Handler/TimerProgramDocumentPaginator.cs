/*
 * Lays out a timer program as printable WPF pages: each switching program becomes a header with
 * its name and priority, a two-column table of date ranges and a seven-column table of time
 * commands. The layout is resumable. Every GetPage call runs PrintAll, which draws the page frame
 * and then continues from where the previous page stopped. It uses the saved indices of switching
 * program, date range and time command plus two "already printed" flags. _currentY is the vertical
 * cursor that all drawing methods read and advance. Pages therefore have to be requested in
 * ascending order, with InitPrograms called before a fresh pass.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using Welnodex.V16.Core.Interfaces.Common;
using Welnodex.V16.Windows.Printing.Helper;
using Welnodex.V16.Windows.PresentationUtility.Helpers;
using Welnodex.V16.Windows.PresentationUtility.Localization.Service;

namespace Welnodex.V16.Windows.Printing.Handler
{
    /// <summary>
    /// Implements DocumentPaginator without knowing the page count in advance. The count is
    /// discovered one page at a time as GetPage is called, and content is chosen by the saved
    /// resume state rather than by the requested page number.
    /// </summary>
    public class TimerProgramDocumentPaginator : DocumentPaginator
    {
        #region Private fields

        /// <summary>
        /// Highest page number rendered so far plus one. It only grows, and it is passed to the
        /// page footer.
        /// </summary>
        private int _pageCount;
        /// <summary>
        /// Number of the page currently being rendered, copied from GetPage's argument for the
        /// footer.
        /// </summary>
        private int _pageNumber;
        private ITimerProgram _timerProgram;
        /// <summary>
        /// Vertical drawing position in device-independent units from the page top. Each Draw
        /// method checks it against the page height and advances it past what it drew.
        /// </summary>
        private float _currentY;

        #region private constants
        /// <summary>
        /// Page margins in device-independent units. LEFT_MARGIN is combined with LEFT_MARGIN_WIDTH
        /// and LEFT_MARGIN_DISTANCE to give the x of the program header: 40 + 12 + 12 = 64.
        /// </summary>
        private const int TOP_MARGIN = 40;
        private const int LEFT_MARGIN = 40;
        private const int RIGHT_MARGIN = 40;
        private const int BOTTOM_MARGIN = 40;
        /// <summary>
        /// Horizontal padding added to every computed column width, so adjacent columns do not
        /// touch.
        /// </summary>
        private const float COLUMN_MARGIN = 14;
        #endregion

        #endregion

        #region Public properties

        public ITimerProgram TimerProgram
        {
            get { return _timerProgram; }
            set { _timerProgram = value; }
        }

        /// <summary>
        /// Supplies the customer info printed on the first page and the channel count used to size
        /// the channels column. It must be set before the first GetPage.
        /// </summary>
        public ITimerSettings TimerSettings { get; set; }

        /// <summary>
        /// Width of a sample "00:00:00" string at the data font size. It is the minimum width of
        /// the duration and pause columns, and it is measured again on every access.
        /// </summary>
        public float WidthTimeSpan => (float)PrintHelper.MakeFormattedText("00:00:00", TYPE_FACE, _fontSize).Width;
        /// <summary>
        /// Width of a sample "00:00" string. It is the minimum width of the time column and the
        /// base for the astro-corrected time widths.
        /// </summary>
        public float WidthTime => (float)PrintHelper.MakeFormattedText("00:00", TYPE_FACE, _fontSize).Width;

        #endregion

        #region Private properties

        /// <summary>
        /// True while content remains. GetPage overwrites it with PrintAll's result after each
        /// page, and IsPageCountValid is its negation.
        /// </summary>
        private bool _hasMorePages = true;
        /// <summary>
        /// Starts as 0×0. The caller must assign PageSize before requesting pages, because every
        /// fit check subtracts from its height; at height 0 no header ever fits.
        /// </summary>
        private Size _pageSize = new Size(0, 0);

        /// <summary>
        /// Makes the customer data block appear only on the first page of a pass. InitPrograms
        /// clears it.
        /// </summary>
        private bool _customerDataPrinted;
        /// <summary>
        /// Set once the current switching program's name/priority header has been drawn. A program
        /// continued on a later page then resumes with its tables and does not repeat the header.
        /// It is cleared when the program finishes.
        /// </summary>
        private bool _programHeaderPrinted;

        /// <summary>
        /// Resume position: index of the switching program in progress, and the next date range and
        /// next time command of that program to draw. PrintAll resets the two inner indices to 0
        /// each time it moves to the next program.
        /// </summary>
        private int _actSwitchingProgramIndex;
        private int _actRangeIndex;
        private int _actTimeCommandIndex;

        /// <summary>
        /// Font size of table headers and data rows. The program name and priority use their own
        /// sizes of 14 and 12.
        /// </summary>
        private readonly int _fontSize = 10;
        #region private constants
        /// <summary>
        /// Vertical sizes of the layout blocks. The fit checks sum several of these to reserve room
        /// for a header plus at least one data row before committing to draw.
        /// </summary>
        private const float PROGRAM_HEADER_HEIGHT = 23;
        private const float RANGES_HEADER_HEIGHT = 18;
        private const float TIME_COMMAND_HEADER_HEIGHT = 18;
        private const float DATA_ROW_HEIGHT = 15;
        /// <summary>
        /// Gap added before each switching program, including one continued at the top of a new
        /// page.
        /// </summary>
        private const float DISTANCE_TO_PAGE_HEADER = 30;
        /// <summary>
        /// Gap inserted before the ranges table and before the time commands table.
        /// </summary>
        private const float DISTANCE_BEFORE_HEADER = 5;
        /// <summary>
        /// Extra indent of the tables relative to the program header: 64 + 6 = 70 units from the
        /// page edge.
        /// </summary>
        private const float DATA_DISTANCE_TO_LEFT_MARGIN = 6;
        private const float LEFT_MARGIN_WIDTH = 12;
        private const float LEFT_MARGIN_DISTANCE = 12;
        private const float FOOTER_HEIGHT = 10;

        private const string TYPE_FACE = "Helvetica Neue LT Std";
        #endregion
        /// <summary>
        /// Brand colours. The opaque grey is the outline pen of the header boxes; the alpha-128
        /// variant (about half opacity) is their fill.
        /// </summary>
        private Color _welnodexRed = Color.FromArgb(255, 134, 31, 65);
        private Color _welnodexRedA128 = Color.FromArgb(128, 134, 31, 65);
        private readonly Color _welnodexGrey = Color.FromArgb(255, 99, 102, 106);
        private readonly Color _welnodexGreyA128 = Color.FromArgb(128, 99, 102, 106);

        #endregion

        #region Constructor

        /// <summary>
        /// Sets the resume state to the start, so a new paginator begins with the customer data and
        /// the first switching program.
        /// </summary>
        public TimerProgramDocumentPaginator()
        {
            InitPrograms();
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Rewinds the layout state to the first switching program, range and command and
        /// re-enables the customer block. Call it before re-paginating the same instance, since
        /// GetPage continues from wherever the last call stopped. It does not reset _pageCount or
        /// _hasMorePages.
        /// </summary>
        public void InitPrograms()
        {
            _customerDataPrinted = false;
            _programHeaderPrinted = false;
            _actSwitchingProgramIndex = 0;
            _actRangeIndex = 0;
            _actTimeCommandIndex = 0;
        }

        #endregion

        #region Public overridden properties

        /// <summary>
        /// Reports a final count once the most recently rendered page said nothing more follows.
        /// Until then PageCount only covers the pages rendered so far.
        /// </summary>
        public override bool IsPageCountValid => !_hasMorePages;

        /// <summary>
        /// Grows in GetPage: rendering page n raises it to at least n + 1.
        /// </summary>
        public override int PageCount => _pageCount;

        public override Size PageSize
        {
            get
            {
                return _pageSize;
            }
            set
            {
                _pageSize = value;
            }
        }

        public override IDocumentPaginatorSource Source { get; }

        #endregion

        #region Public overridden methods

        /// <summary>
        /// Renders the next portion of content into a new DrawingVisual. The content depends on the
        /// saved resume state, not on pageNumber, so requesting the same number twice yields
        /// different content. The page count and more-pages flag are updated afterwards, and the
        /// returned DocumentPage uses the full page rectangle as both bleed and content box.
        /// </summary>
        public override DocumentPage GetPage(int pageNumber)
        {
            // Create the Visual to draw the page
            var drawingVisual = new DrawingVisual();

            // Determine whether the document is done
            _pageNumber = pageNumber;
            // Disposing the DrawingContext at the end of the using block commits the drawing to
            // the visual, which must happen before the visual is handed to DocumentPage.
            var hasMorePages = false;
            using (var dc = drawingVisual.RenderOpen())
            {
                hasMorePages = PrintAll(dc);
            }
            
            // If this page ended without further content, IsPageCountValid becomes true from here
            // on.
            _hasMorePages = hasMorePages;

            // Example: rendering pages 0, 1, 2 in order sets the count to 1, 2, 3. Requesting a
            // lower number again leaves it unchanged.
            if (_pageCount < pageNumber + 1) _pageCount = pageNumber + 1;

            // Return a new DocumentPage
            return new DocumentPage(
                drawingVisual,
                _pageSize,
                new Rect(_pageSize),
                new Rect(_pageSize));
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Renders one page from the saved resume state. Each call advances that state, so pages
        /// must be requested in order and InitPrograms must be called before a new pass. If a
        /// program does not fit, true is returned without the signature field; otherwise the
        /// returned value is what the signature field reports. GetPage stores it as the
        /// more-pages flag.
        /// </summary>
        private bool PrintAll(DrawingContext dc)
        {
            //Draw background, header and footer first
            _currentY = TOP_MARGIN;
            // The background helper returns the y where page content begins. It is kept because
            // the header and footer helpers below move the cursor for their own purposes.
            _currentY = PrintHelper.PrintPageBackground(dc, _currentY, _pageSize);
            var backgroundHeight = _currentY;
            _currentY = PrintHelper.PrintPageHeader(dc, _currentY, _pageSize, "program");

            // The footer receives the page count as it stood before this page is added to it.
            // _currentY is then discarded.
            _currentY = PrintHelper.PrintPageFooter(dc, _pageSize, true, _pageNumber, _pageCount);

            // Content starts at the background's returned position; the y values returned by the
            // header and footer helpers are not used for layout.
            _currentY = backgroundHeight;
            // Runs only on the first page of a pass; later pages go straight to the switching
            // programs.
            if (!_customerDataPrinted)
            {
                _currentY = PrintHelper.PrintCustomerData(dc, _currentY, _pageSize, TimerSettings.CustomerInfo);
                _customerDataPrinted = true;
            }

            // Resumes at the saved program index. Finishing a program advances the index and
            // clears the range and command indices, so the next program starts at its first rows.
            for (var prog = _actSwitchingProgramIndex; prog < _timerProgram.SwitchingPrograms.Count(); prog++)
            {
                _currentY += DISTANCE_TO_PAGE_HEADER;
                // A program that did not fit leaves its indices pointing at the next undrawn item
                // and ends the page at once, so the signature field is printed only after the last
                // program.
                if (PrintSwitchingProgram(dc, prog)) return true;
                _actSwitchingProgramIndex++;
                _actRangeIndex = 0;
                _actTimeCommandIndex = 0;
            }

            // The signature helper's return value becomes the more-pages flag. Whether another
            // page follows after all programs are done is left to that helper.
            return PrintHelper.PrintSignatureField(dc, _currentY, _pageSize);
        }

        /// <summary>
        /// Draws one switching program in a fixed order: header, ranges header, ranges, time
        /// commands header, time commands. It stops at the first step that needs a new page and
        /// returns true in that case. On the next page the same call repeats the chain. The header
        /// is skipped via _programHeaderPrinted, and the two table headers appear again only while
        /// their tables still have rows left.
        /// </summary>
        private bool PrintSwitchingProgram(DrawingContext dc, int prog)
        {
            var nextPage = false;
            var switchingProgram = _timerProgram.SwitchingPrograms[prog];

            if (!_programHeaderPrinted)
            {
                // If the header itself does not fit, nothing of this program is drawn on this page
                // and the whole program starts on the next one.
                nextPage = DrawSwitchingProgramHeader(dc, switchingProgram);
                if (!nextPage)
                {
                    _programHeaderPrinted = true;
                }
            }

            if (!nextPage)
            {
                // The gap is added even for a continued program or a program with no date ranges,
                // so the cursor moves before every ranges table, empty or not.
                _currentY += DISTANCE_BEFORE_HEADER;
                nextPage = DrawRangesHeader(dc, switchingProgram);

                if (!nextPage)
                {
                    nextPage = DrawRanges(dc, switchingProgram);
                    if (!nextPage)
                    {
                        _currentY += DISTANCE_BEFORE_HEADER;
                        nextPage = DrawTimeCommandsHeader(dc, switchingProgram);
                        if (!nextPage)
                        {
                            nextPage = DrawTimeCommands(dc, switchingProgram);
                        }
                    }
                }

                // Only after the last time command has been drawn is the flag cleared, so the next
                // program prints its own header.
                if (!nextPage)
                {
                    _programHeaderPrinted = false;
                }
            }
            return nextPage;
        }

        private bool DrawSwitchingProgramHeader(DrawingContext dc, ISwitchingProgram switchingProgram)
        {
            // Fit test for the header: besides the header itself it reserves both table headers,
            // one data row, the program gap and the left spacing. Example: page height 1100 gives
            // 1100 − 40 − 10 − 23 − 18 − 18 − 15 − 30 − 12 = 934, so the header is drawn only
            // while (int)_currentY ≤ 934. Casting truncates the fraction, so 934.9 still fits.
            var nextPage = (int)_currentY > _pageSize.Height - BOTTOM_MARGIN - FOOTER_HEIGHT - PROGRAM_HEADER_HEIGHT - RANGES_HEADER_HEIGHT - TIME_COMMAND_HEADER_HEIGHT - DATA_ROW_HEIGHT - DISTANCE_TO_PAGE_HEADER - LEFT_MARGIN_DISTANCE;

            if (!nextPage)
            {
                
                var pen = new Pen(new SolidColorBrush(_welnodexGrey), 1);
                // The box spans from x = 64 to the right margin, the full usable width.
                var header1Left = LEFT_MARGIN + LEFT_MARGIN_WIDTH + LEFT_MARGIN_DISTANCE;
                //Header rectangle
                dc.DrawRectangle(
                    new SolidColorBrush(_welnodexGreyA128),
                    pen,
                    new Rect(
                        new Point(header1Left, _currentY),
                        new Point(_pageSize.Width - RIGHT_MARGIN, _currentY + PROGRAM_HEADER_HEIGHT))
                    );

                //Program name
                var dataToRender = switchingProgram.Name;
                // Name and priority sit inside the box with a small inset. The priority text
                // starts 20 units after the measured width of the bold name, so a longer name
                // pushes it right.
                header1Left += 2;
                var fontSize = 14;
                var formattedText = PrintHelper.MakeFormattedText(dataToRender, TYPE_FACE, fontSize, FontWeights.Bold);
                dc.DrawText(
                    formattedText,
                    new Point(header1Left, _currentY + 2));

                //Priority
                header1Left += (float)formattedText.Width + 20;
                fontSize = 12;
                var localizedPriority = GetLocalizedPriority(switchingProgram.Priority);
                // A priority outside 0–4 maps to an empty string, leaving only the localized
                // "priority" word followed by a space.
                formattedText =  PrintHelper.MakeFormattedText(ResourceManagerService.GetLocalizedString("MainResource", "priority") + " " + localizedPriority, TYPE_FACE, fontSize, FontWeights.Bold);
                dc.DrawText(
                    formattedText,
                    new Point(header1Left, _currentY + 4));

                // The cursor moves only when the header was drawn; a page break leaves it
                // unchanged.
                _currentY += PROGRAM_HEADER_HEIGHT;
            }

            return nextPage;
        }

        /// <summary>
        /// Maps the numeric priority 0–4 to its localized label, from very low to very high. Any
        /// other value yields an empty string.
        /// </summary>
        private string GetLocalizedPriority(int switchingProgramPriority)
        {
            var result = string.Empty;
            switch (switchingProgramPriority)
            {
                case 0:
                    result = ResourceManagerService.GetLocalizedString("MainResource", "priority_VeryLow");
                    break;
                case 1:
                    result = ResourceManagerService.GetLocalizedString("MainResource", "priority_Low");
                    break;
                case 2:
                    result = ResourceManagerService.GetLocalizedString("MainResource", "priority_Medium");
                    break;
                case 3:
                    result = ResourceManagerService.GetLocalizedString("MainResource", "priority_High");
                    break;
                case 4:
                    result = ResourceManagerService.GetLocalizedString("MainResource", "priority_VeryHigh");
                    break;
            }

            return result;
        }

        private bool DrawTimeCommandsHeader(DrawingContext dc, ISwitchingProgram switchingProgram)
        {
            // Same reserve as the program-header test minus the program header height. Example:
            // height 1100 gives a limit of 957. It is checked even when the program has no time
            // commands left, so a cursor past the limit still forces a page break.
            var nextPage = (int)_currentY > _pageSize.Height - BOTTOM_MARGIN - FOOTER_HEIGHT - RANGES_HEADER_HEIGHT - TIME_COMMAND_HEADER_HEIGHT - DATA_ROW_HEIGHT - DISTANCE_TO_PAGE_HEADER - LEFT_MARGIN_DISTANCE;
            if (!nextPage)
            {
                // Draws the header row only while commands remain. A program with no time commands
                // therefore gets no table header at all, and a continuation page repeats the
                // header above the remaining rows.
                if (_actTimeCommandIndex < switchingProgram.TimeCommands.Count())
                {
                    // Each header box is placed at the running x and sized by the matching
                    // GetColumnWidth method. DrawTimeCommands advances x by the same widths, which
                    // keeps header boxes and data cells aligned.
                    var header1Left = LEFT_MARGIN + LEFT_MARGIN_WIDTH + LEFT_MARGIN_DISTANCE + DATA_DISTANCE_TO_LEFT_MARGIN;
                    var pen = new Pen(new SolidColorBrush(_welnodexGrey), 1);

                    //Time command type header rectangle
                    var dataToRender = ResourceManagerService.GetLocalizedString("MainResource", "timeCommandType");
                    dc.DrawRectangle(
                        new SolidColorBrush(_welnodexGreyA128),
                        pen,
                        new Rect(
                            new Point(header1Left, _currentY),
                            new Point(header1Left + GetColumnWidthTimeCommandType(), _currentY + TIME_COMMAND_HEADER_HEIGHT))
                    );
                    var formattedText = PrintHelper.MakeFormattedText(dataToRender, TYPE_FACE, _fontSize, FontWeights.Bold); ;
                    dc.DrawText(
                        formattedText,
                        new Point(header1Left + 2, _currentY + 2)
                        );
                    header1Left = header1Left + GetColumnWidthTimeCommandType();

                    //Time header/time type rectangle
                    dataToRender = ResourceManagerService.GetLocalizedString("MainResource", "timeCommandColumn_Time_Short");
                    dc.DrawRectangle(
                        new SolidColorBrush(_welnodexGreyA128),
                        pen,
                        new Rect(
                            new Point(header1Left, _currentY),
                            new Point(header1Left + GetColumnWidthTime(HasAstroCorrection(switchingProgram)), _currentY + TIME_COMMAND_HEADER_HEIGHT))
                        );
                    formattedText = PrintHelper.MakeFormattedText(dataToRender, TYPE_FACE, _fontSize, FontWeights.Bold); ;
                    dc.DrawText(
                        formattedText,
                        new Point(header1Left + 2, _currentY + 2)
                        );
                    header1Left = header1Left + GetColumnWidthTime(HasAstroCorrection(switchingProgram));

                    //week day header rectangle
                    dataToRender = ResourceManagerService.GetLocalizedString("MainResource", "timeCommandColumn_WeekDays_Short");
                    dc.DrawRectangle(
                        new SolidColorBrush(_welnodexGreyA128),
                        pen,
                        new Rect(
                            new Point(header1Left, _currentY),
                            new Point(header1Left + GetColumnWidthWeekDays(), _currentY + TIME_COMMAND_HEADER_HEIGHT))
                    );
                    formattedText = PrintHelper.MakeFormattedText(dataToRender, TYPE_FACE, _fontSize, FontWeights.Bold); ;
                    dc.DrawText(
                        formattedText,
                        new Point(header1Left + 2, _currentY + 2)
                        );
                    header1Left = header1Left + GetColumnWidthWeekDays();

                    //Channels header rectangle
                    dataToRender = ResourceManagerService.GetLocalizedString("MainResource", "channels");
                    dc.DrawRectangle(
                        new SolidColorBrush(_welnodexGreyA128),
                        pen,
                        new Rect(
                            new Point(header1Left, _currentY),
                            new Point(header1Left + GetColumnWidthChannels(), _currentY + TIME_COMMAND_HEADER_HEIGHT))
                    );
                    formattedText = PrintHelper.MakeFormattedText(dataToRender, TYPE_FACE, _fontSize, FontWeights.Bold); ;
                    dc.DrawText(
                        formattedText,
                        new Point(header1Left + 2, _currentY + 2)
                        );
                    header1Left = header1Left + GetColumnWidthChannels();

                    //Offset header rectangle
                    dataToRender = ResourceManagerService.GetLocalizedString("MainResource", "offset");
                    dc.DrawRectangle(
                        new SolidColorBrush(_welnodexGreyA128),
                        pen,
                        new Rect(
                            new Point(header1Left, _currentY),
                            new Point(header1Left + GetColumnWidthOffset(), _currentY + TIME_COMMAND_HEADER_HEIGHT))
                    );
                    formattedText = PrintHelper.MakeFormattedText(dataToRender, TYPE_FACE, _fontSize, FontWeights.Bold); ;
                    dc.DrawText(
                        formattedText,
                        new Point(header1Left + 2, _currentY + 2)
                        );
                    header1Left = header1Left + GetColumnWidthOffset();


                    //duration header rectangle
                    dataToRender = ResourceManagerService.GetLocalizedString("MainResource", "timeCommandColumn_Duration_Short");
                    dc.DrawRectangle(
                        new SolidColorBrush(_welnodexGreyA128),
                        pen,
                        new Rect(
                            new Point(header1Left, _currentY),
                            new Point(header1Left + GetColumnWidthDuration(), _currentY + TIME_COMMAND_HEADER_HEIGHT))
                    );
                    formattedText = PrintHelper.MakeFormattedText(dataToRender, TYPE_FACE, _fontSize, FontWeights.Bold); ;
                    dc.DrawText(
                        formattedText,
                        new Point(header1Left + 2, _currentY + 2)
                        );
                    header1Left = header1Left + GetColumnWidthDuration();

                    //Pause header rectangle
                    dataToRender = ResourceManagerService.GetLocalizedString("MainResource", "timeCommandColumn_Pause_Short");
                    dc.DrawRectangle(
                        new SolidColorBrush(_welnodexGreyA128),
                        pen,
                        new Rect(
                            new Point(header1Left, _currentY),
                            new Point(header1Left + GetColumnWidthPause(), _currentY + TIME_COMMAND_HEADER_HEIGHT))
                    );
                    formattedText = PrintHelper.MakeFormattedText(dataToRender, TYPE_FACE, _fontSize, FontWeights.Bold); ;
                    dc.DrawText(
                        formattedText,
                        new Point(header1Left + 2, _currentY + 2)
                        );

                    // The header height is added only when the header row was drawn.
                    _currentY += TIME_COMMAND_HEADER_HEIGHT;
                }
            }
            return nextPage;
        }

        /// <summary>
        /// Returns true when at least one time command of the program has a nonzero astro
        /// correction. An empty command list gives false.
        /// </summary>
        private bool HasAstroCorrection(ISwitchingProgram switchingProgram)
        {
            var result = false;
            
            foreach (var timeCommand in switchingProgram.TimeCommands)
            {
                if (timeCommand.AstroCorrection != 0)
                {
                    result = true;
                }
            }

            return result;
        }

        /// <summary>
        /// Pause column width: the larger of the bold header text and "00:00:00", plus padding.
        /// </summary>
        private float GetColumnWidthPause()
        {
            //TimeCommandColumn_Pause_Short
            var headerText = ResourceManagerService.GetLocalizedString("MainResource", "timeCommandColumn_Pause_Short");
            var fWidthTimeCommandType = (float)PrintHelper.MakeFormattedText(headerText, TYPE_FACE, _fontSize, FontWeights.Bold).Width;

            return Math.Max(fWidthTimeCommandType, WidthTimeSpan) + COLUMN_MARGIN;
        }

        private float GetColumnWidthDuration()
        {
            var headerText = ResourceManagerService.GetLocalizedString("MainResource", "timeCommandColumn_Duration_Short");
            var fWidthTimeCommandType = (float)PrintHelper.MakeFormattedText(headerText, TYPE_FACE, _fontSize, FontWeights.Bold).Width;

            return Math.Max(fWidthTimeCommandType, WidthTimeSpan) + COLUMN_MARGIN;
        }

        /// <summary>
        /// The offset column is sized only by its bold header text, not by the offset values
        /// printed below it.
        /// </summary>
        private float GetColumnWidthOffset()
        {
            var headerText = ResourceManagerService.GetLocalizedString("MainResource", "offset");
            var fWidthTimeCommandType = (float)PrintHelper.MakeFormattedText(headerText, TYPE_FACE, _fontSize, FontWeights.Bold).Width;

            return fWidthTimeCommandType + COLUMN_MARGIN;
        }

        /// <summary>
        /// Sizes the channels column for the worst case of every channel listed. Example: 3
        /// channels build "1, 2, 3, ", trimmed to "1, 2, 3" and measured against the header. With
        /// zero channels the string is empty, Substring receives length -2 and throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        private float GetColumnWidthChannels()
        {
            var headerText = ResourceManagerService.GetLocalizedString("MainResource", "channels");
            var fWidthSpacer = (float)PrintHelper.MakeFormattedText(headerText, TYPE_FACE, _fontSize, FontWeights.Bold).Width;

            var channelsText = string.Empty;

            for (var i = 0; i < TimerSettings.Channels.Count; i++)
            {
                channelsText = string.Concat(channelsText, string.Format("{0}, ", i + 1));
            }

            //remove last ", "
            channelsText = channelsText.Substring(0, channelsText.Length - 2);

            var fWidthChannel = (float)PrintHelper.MakeFormattedText(channelsText, TYPE_FACE, _fontSize).Width;

            return Math.Max(fWidthSpacer, fWidthChannel) + COLUMN_MARGIN;
        }

        /// <summary>
        /// Measures all seven localized short day names joined by ", " as the widest possible
        /// weekday cell. This matches the separator GetLocalizedWeekDays produces.
        /// </summary>
        private float GetColumnWidthWeekDays()
        {
            var headerText = ResourceManagerService.GetLocalizedString("MainResource", "timeCommandColumn_WeekDays_Short");
            var fWidthTimeCommandType = (float)PrintHelper.MakeFormattedText(headerText, TYPE_FACE, _fontSize, FontWeights.Bold).Width;

            var str =
                string.Concat(
                ResourceManagerService.GetLocalizedString("MainResource", "mondayShort"), ", ",
                ResourceManagerService.GetLocalizedString("MainResource", "tuesdayShort"), ", ",
                ResourceManagerService.GetLocalizedString("MainResource", "wednesdayShort"), ", ",
                ResourceManagerService.GetLocalizedString("MainResource", "thursdayShort"), ", ",
                ResourceManagerService.GetLocalizedString("MainResource", "fridayShort"), ", ",
                ResourceManagerService.GetLocalizedString("MainResource", "saturdayShort"), ", ",
                ResourceManagerService.GetLocalizedString("MainResource", "sundayShort"));
            var fWidthWeekDays = (float)PrintHelper.MakeFormattedText(str, TYPE_FACE, _fontSize).Width;

            return Math.Max(fWidthTimeCommandType, fWidthWeekDays) + COLUMN_MARGIN;
        }

        /// <summary>
        /// Takes the widest of the header, the sunrise and sunset labels and, when astro
        /// corrections are present, "00:00" plus each of the four correction labels wrapped in
        /// "()". That approximates the "hh:mm (label)" cells. The result is at least "00:00" wide,
        /// and padding is added.
        /// </summary>
        private float GetColumnWidthTime(bool hasAstroCorrection)
        {
            var headerText = ResourceManagerService.GetLocalizedString("MainResource", "timeCommandColumn_Time_Short");
            var fWidthTimeHeader = (float)PrintHelper.MakeFormattedText(headerText, TYPE_FACE, _fontSize, FontWeights.Bold).Width;

            headerText = ResourceManagerService.GetLocalizedString("MainResource", "sunrise");
            var fWidthSunrise = (float)PrintHelper.MakeFormattedText(headerText, TYPE_FACE, _fontSize).Width;
            fWidthTimeHeader = Math.Max(fWidthTimeHeader, fWidthSunrise);

            headerText = ResourceManagerService.GetLocalizedString("MainResource", "sunset");
            var fWidthSunSet = (float)PrintHelper.MakeFormattedText(headerText, TYPE_FACE, _fontSize).Width;
            fWidthTimeHeader = Math.Max(fWidthTimeHeader, fWidthSunSet);

            if (hasAstroCorrection)
            {
                //Before sunrise
                var headerTextAstro = ResourceManagerService.GetLocalizedString("MainResource", "astro_BeforeSunrise") + "()";
                var widthTimeAstro = WidthTime + (float)PrintHelper.MakeFormattedText(headerTextAstro, TYPE_FACE, _fontSize).Width;
                fWidthTimeHeader = Math.Max(fWidthTimeHeader, widthTimeAstro);
                //After sunrise
                headerTextAstro = ResourceManagerService.GetLocalizedString("MainResource", "astro_AfterSunrise") + "()";
                widthTimeAstro = WidthTime + (float)PrintHelper.MakeFormattedText(headerTextAstro, TYPE_FACE, _fontSize).Width;
                fWidthTimeHeader = Math.Max(fWidthTimeHeader, widthTimeAstro);
                //Before sunset
                headerTextAstro = ResourceManagerService.GetLocalizedString("MainResource", "astro_BeforeSunset") + "()";
                widthTimeAstro = WidthTime + (float)PrintHelper.MakeFormattedText(headerTextAstro, TYPE_FACE, _fontSize).Width;
                fWidthTimeHeader = Math.Max(fWidthTimeHeader, widthTimeAstro);
                //After sunset
                headerTextAstro = ResourceManagerService.GetLocalizedString("MainResource", "astro_AfterSunset") + "()";
                widthTimeAstro = WidthTime + (float)PrintHelper.MakeFormattedText(headerTextAstro, TYPE_FACE, _fontSize).Width;
                fWidthTimeHeader = Math.Max(fWidthTimeHeader, widthTimeAstro);
            }

            return Math.Max(fWidthTimeHeader, WidthTime) + COLUMN_MARGIN;
        }

        /// <summary>
        /// Sizes the type column from the bold header and the off, impulse, cycle, random-on and
        /// random-off labels; the "on" label is not measured. The result is also the minimum width
        /// of each date range column.
        /// </summary>
        private float GetColumnWidthTimeCommandType()
        {
            var headerText = ResourceManagerService.GetLocalizedString("MainResource", "timeCommandType");
            var fWidthTimeCommandType = (float) PrintHelper.MakeFormattedText(headerText, TYPE_FACE, _fontSize, FontWeights.Bold).Width;

            headerText = ResourceManagerService.GetLocalizedString("MainResource", "off");
            var fWidthOff = (float) PrintHelper.MakeFormattedText(headerText, TYPE_FACE, _fontSize).Width;
            fWidthTimeCommandType = Math.Max(fWidthTimeCommandType, fWidthOff);

            headerText = ResourceManagerService.GetLocalizedString("MainResource", "impulse");
            var fWidthImpuls = (float)PrintHelper.MakeFormattedText(headerText, TYPE_FACE, _fontSize).Width;
            fWidthTimeCommandType = Math.Max(fWidthTimeCommandType, fWidthImpuls);

            headerText = ResourceManagerService.GetLocalizedString("MainResource", "cycle");
            var fWidthCycle = (float)PrintHelper.MakeFormattedText(headerText, TYPE_FACE, _fontSize).Width;
            fWidthTimeCommandType = Math.Max(fWidthTimeCommandType, fWidthCycle);

            headerText = ResourceManagerService.GetLocalizedString("MainResource", "randomOn");
            var fWidthRandomOn = (float)PrintHelper.MakeFormattedText(headerText, TYPE_FACE, _fontSize).Width;
            fWidthTimeCommandType = Math.Max(fWidthTimeCommandType, fWidthRandomOn);

            headerText = ResourceManagerService.GetLocalizedString("MainResource", "randomOff");
            var fWidthRandomOff = (float)PrintHelper.MakeFormattedText(headerText, TYPE_FACE, _fontSize).Width;
            fWidthTimeCommandType = Math.Max(fWidthTimeCommandType, fWidthRandomOff);


            return fWidthTimeCommandType + COLUMN_MARGIN;
        }

        /// <summary>
        /// Draws rows starting at the saved command index, one DATA_ROW_HEIGHT apart. Column x
        /// positions are recomputed per row with the same width methods as the header, so every row
        /// re-measures localized strings. It returns true when the page is full before the list
        /// ends.
        /// </summary>
        private bool DrawTimeCommands(DrawingContext dc, ISwitchingProgram switchingProgram)
        {
            var nextPage = false;

            var minutesAndSunriseSpacer = " - ";

            for (var actTimeCommand = _actTimeCommandIndex; actTimeCommand < switchingProgram.TimeCommands.Count(); actTimeCommand++)
            {
                // Data cells start at x = 70, the same left edge as the header boxes, but are
                // drawn at the row's top y without the header's 2-unit inset.
                var header1Left = LEFT_MARGIN + LEFT_MARGIN_WIDTH + LEFT_MARGIN_DISTANCE + DATA_DISTANCE_TO_LEFT_MARGIN;
                var timeCommand = switchingProgram.TimeCommands[actTimeCommand];

                //TimeCommand Type
                var dataToRender = GetLocalizedTimeCommandType(timeCommand.Type);
                var formattedText = PrintHelper.MakeFormattedText(dataToRender, TYPE_FACE, _fontSize);
                dc.DrawText(
                    formattedText,
                    new Point(header1Left, _currentY)
                    );
                header1Left = header1Left + GetColumnWidthTimeCommandType();

                //time
                dataToRender = GetLocalizedTimeCommandTimeType(timeCommand);
                formattedText = PrintHelper.MakeFormattedText(dataToRender, TYPE_FACE, _fontSize);
                dc.DrawText(
                    formattedText,
                    new Point(header1Left, _currentY)
                    );
                header1Left = header1Left + GetColumnWidthTime(HasAstroCorrection(switchingProgram));

                //week days
                dataToRender = GetLocalizedWeekDays(timeCommand.WeekDays);
                formattedText = PrintHelper.MakeFormattedText(dataToRender, TYPE_FACE, _fontSize);
                dc.DrawText(
                    formattedText,
                    new Point(header1Left, _currentY)
                );
                header1Left = header1Left + GetColumnWidthWeekDays();

                //Channels
                dataToRender = "";
                // Channel ids are shown one-based. Example: ids 0 and 2 build "1," then "1, 3,",
                // and the trailing comma is cut to give "1, 3".
                foreach (var channelId in timeCommand.Channels)
                {
                    if (string.IsNullOrEmpty(dataToRender))
                    {
                        dataToRender = string.Format("{0},", (channelId + 1).ToString());
                    }
                    else
                    {
                        dataToRender = dataToRender + string.Format(" {0},", (channelId + 1).ToString());
                    }
                }
                // An empty channel list leaves the text empty; a single entry like "1," is trimmed
                // to "1".
                if (dataToRender.Length > 1)
                {
                    dataToRender = dataToRender.Substring(0, dataToRender.Length - 1);
                }

                formattedText = PrintHelper.MakeFormattedText(dataToRender, TYPE_FACE, _fontSize);
                dc.DrawText(
                    formattedText,
                    new Point(header1Left, _currentY)
                );

                //Offset
                if (
                    timeCommand.TimeType.Equals(TimeType.Time) &&
                    !timeCommand.Type.Equals(CommandType.RandomOn) &&
                    !timeCommand.Type.Equals(CommandType.RandomOff))
                {
                    dataToRender = minutesAndSunriseSpacer;
                }
                else
                {
                    dataToRender = timeCommand.Offset.ToString();
                }

                header1Left = header1Left + GetColumnWidthChannels();
                formattedText = PrintHelper.MakeFormattedText(dataToRender, TYPE_FACE, _fontSize);
                dc.DrawText(
                    formattedText,
                    new Point(header1Left, _currentY)
                );

                //duration
                if (timeCommand.Type.Equals(CommandType.Cycle) ||
                    timeCommand.Type.Equals(CommandType.Impulse))
                {
                    dataToRender = timeCommand.Duration.ToString();
                }
                else
                {
                    dataToRender = minutesAndSunriseSpacer;
                }

                header1Left = header1Left + GetColumnWidthOffset();
                formattedText = PrintHelper.MakeFormattedText(dataToRender, TYPE_FACE, _fontSize);
                dc.DrawText(
                    formattedText,
                    new Point(header1Left, _currentY)
                );

                //Pause
                if (timeCommand.Type.Equals(CommandType.Cycle))
                {
                    dataToRender = timeCommand.Pause.ToString();
                }
                else
                {
                    dataToRender = minutesAndSunriseSpacer;
                }

                header1Left = header1Left + GetColumnWidthDuration();
                formattedText = PrintHelper.MakeFormattedText(dataToRender, TYPE_FACE, _fontSize);
                dc.DrawText(
                    formattedText,
                    new Point(header1Left, _currentY)
                );

                // The row just drawn is recorded before the fit check, so a break resumes with the
                // following row. The check then asks whether one more row would fit. Example:
                // height 1100 gives a bottom limit of 1050, so a cursor at 1036 breaks because
                // 1036 + 15 > 1050.
                _actTimeCommandIndex = actTimeCommand + 1;
                _currentY += DATA_ROW_HEIGHT;
                if ((int)_currentY + DATA_ROW_HEIGHT > _pageSize.Height - BOTTOM_MARGIN - FOOTER_HEIGHT)
                {
                    nextPage = true;
                    break;
                }
            }

            return nextPage;
        }


        /// <summary>
        /// Joins localized short day names in collection order with ", " by appending "name," per
        /// day and cutting the final comma. Example: Monday and Friday give "Mo, Fr"-style text. An
        /// empty collection returns an empty string, and any value outside the seven named days
        /// prints as "??".
        /// </summary>
        private string GetLocalizedWeekDays(ObservableCollection<DayOfWeek> timeCommandWeekDays)
        {
            var localizedDays = string.Empty;
            foreach (var weekDay in timeCommandWeekDays)
            {
                string localizedDay;
                switch (weekDay)
                {
                    case DayOfWeek.Monday:
                        localizedDay = ResourceManagerService.GetLocalizedString("MainResource", "mondayShort");
                        break;
                    case DayOfWeek.Tuesday:
                        localizedDay = ResourceManagerService.GetLocalizedString("MainResource", "tuesdayShort");
                        break;
                    case DayOfWeek.Wednesday:
                        localizedDay = ResourceManagerService.GetLocalizedString("MainResource", "wednesdayShort");
                        break;
                    case DayOfWeek.Thursday:
                        localizedDay = ResourceManagerService.GetLocalizedString("MainResource", "thursdayShort");
                        break;
                    case DayOfWeek.Friday:
                        localizedDay = ResourceManagerService.GetLocalizedString("MainResource", "fridayShort");
                        break;
                    case DayOfWeek.Saturday:
                        localizedDay = ResourceManagerService.GetLocalizedString("MainResource", "saturdayShort");
                        break;
                    case DayOfWeek.Sunday:
                        localizedDay = ResourceManagerService.GetLocalizedString("MainResource", "sundayShort");
                        break;
                    default:
                        localizedDay = "??";
                        break;
                }
                if (localizedDays.Equals(string.Empty))
                {
                    localizedDays = string.Format("{0},", localizedDay);
                }
                else
                {
                    localizedDays = localizedDays + string.Format(" {0},", localizedDay);
                }
            }

            if (localizedDays.Length > 1)
            {
                localizedDays = localizedDays.Substring(0, localizedDays.Length - 1);
            }

            return localizedDays;
        }

        /// <summary>
        /// Sunrise and sunset show their localized labels. A clock time shows hours and minutes of
        /// the TimeSpan with a literal colon; the days component is not included. A nonzero astro
        /// correction appends " (label) " with a trailing space, e.g. 07:05 with correction 2
        /// becomes "07:05 (after-sunrise label) ". Unknown time types fall back to the enum name.
        /// </summary>
        private string GetLocalizedTimeCommandTimeType(ITimeCommand timeCommand)
        {
            string result;
            switch (timeCommand.TimeType)
            {
                case TimeType.Sunrise:
                    result = ResourceManagerService.GetLocalizedString("MainResource", "sunrise");
                    break;
                case TimeType.Sunset:
                    result = ResourceManagerService.GetLocalizedString("MainResource", "sunset");
                    break;
                case TimeType.Time:
                    var timeSpan = timeCommand.Time;
                    result = timeSpan.ToString("hh\\:mm", CultureInfo.CurrentCulture);
                    if (timeCommand.AstroCorrection != 0)
                    {
                        result = result + " (" + GetAstroString(timeCommand.AstroCorrection) + ") ";
                    }
                    break;
                default:
                    result = timeCommand.TimeType.ToString();
                    break;
            }
            return result;
        }

        /// <summary>
        /// Maps each command type to its localized label; any unlisted type prints as "??".
        /// </summary>
        private string GetLocalizedTimeCommandType(CommandType timeCommandType)
        {
            string result;
            switch (timeCommandType)
            {
                case CommandType.On:
                    result = ResourceManagerService.GetLocalizedString("MainResource", "on");
                    break;
                case CommandType.Off:
                    result = ResourceManagerService.GetLocalizedString("MainResource", "off");
                    break;
                case CommandType.Impulse:
                    result = ResourceManagerService.GetLocalizedString("MainResource", "impulse");
                    break;
                case CommandType.Cycle:
                    result = ResourceManagerService.GetLocalizedString("MainResource", "cycle");
                    break;
                case CommandType.RandomOn:
                    result = ResourceManagerService.GetLocalizedString("MainResource", "randomOn");
                    break;
                case CommandType.RandomOff:
                    result = ResourceManagerService.GetLocalizedString("MainResource", "randomOff");
                    break;
                default:
                    result = "??";
                    break;
            }
            return result;
        }


        /// <summary>
        /// Correction codes 1–4 map to before/after sunrise and before/after sunset. Any other
        /// value, including ones that still make HasAstroCorrection true, prints as "??".
        /// </summary>
        private string GetAstroString(int astroCorrection)
        {
            string result;
            switch (astroCorrection)
            {
                case 1:
                    result = ResourceManagerService.GetLocalizedString("MainResource", "astro_BeforeSunrise");
                    break;
                case 2:
                    result = ResourceManagerService.GetLocalizedString("MainResource", "astro_AfterSunrise");
                    break;
                case 3:
                    result = ResourceManagerService.GetLocalizedString("MainResource", "astro_BeforeSunset");
                    break;
                case 4:
                    result = ResourceManagerService.GetLocalizedString("MainResource", "astro_AfterSunset");
                    break;
                default:
                    result = "??";
                    break;
            }
            return result;
        }

        private bool DrawRangesHeader(DrawingContext dc, ISwitchingProgram switchingProgram)
        {
            // Uses the same reserve as the time-commands header, so a ranges header is drawn only
            // if a time-commands header and one row could follow. The check also runs for programs
            // without date ranges.
            var nextPage = (int)_currentY > _pageSize.Height - BOTTOM_MARGIN - FOOTER_HEIGHT - RANGES_HEADER_HEIGHT - TIME_COMMAND_HEADER_HEIGHT - DATA_ROW_HEIGHT - DISTANCE_TO_PAGE_HEADER - LEFT_MARGIN_DISTANCE;
            if (!nextPage)
            {
                // As with the time commands, the header is drawn only while ranges remain. A
                // continuation page repeats it, and a program with no ranges gets none.
                if (_actRangeIndex < switchingProgram.DateRanges.Count())
                {
                    // Both the "from" and "to" columns use this single width, so the second column
                    // starts exactly one width to the right.
                    var fWidth = GetColumnWidthDateRange(switchingProgram);

                    var header1Left = LEFT_MARGIN + LEFT_MARGIN_WIDTH + LEFT_MARGIN_DISTANCE + DATA_DISTANCE_TO_LEFT_MARGIN;
                    var pen = new Pen(new SolidColorBrush(_welnodexGrey), 1);
    
                    //From header rectangle
                    dc.DrawRectangle(
                        new SolidColorBrush(_welnodexGreyA128),
                        pen,
                        new Rect(
                            new Point(header1Left, _currentY),
                            new Point(header1Left + fWidth, _currentY + RANGES_HEADER_HEIGHT))
                        );
                    //From header text
                    var dataToRender = string.Format("{0}", ResourceManagerService.GetLocalizedString("MainResource", "from"));
                    var formattedText = PrintHelper.MakeFormattedText(dataToRender, TYPE_FACE, _fontSize, FontWeights.Bold); ;
                    dc.DrawText(
                        formattedText,
                        new Point(header1Left + 2, _currentY + 2)
                        );
                    header1Left = header1Left + fWidth;

                    //to header rectangle
                    dc.DrawRectangle(
                        new SolidColorBrush(_welnodexGreyA128),
                        pen,
                        new Rect(
                            new Point(header1Left, _currentY),
                            new Point(header1Left + fWidth, _currentY + RANGES_HEADER_HEIGHT))
                        );
                    //To header text
                    dataToRender = string.Format("{0}", ResourceManagerService.GetLocalizedString("MainResource", "to"));
                    formattedText = PrintHelper.MakeFormattedText(dataToRender, TYPE_FACE, _fontSize, FontWeights.Bold); ;
                    dc.DrawText(
                        formattedText,
                        new Point(header1Left + 2, _currentY + 2)
                    );

                    _currentY += RANGES_HEADER_HEIGHT;
                }
            }
            return nextPage;
        }


        /// <summary>
        /// Draws date range rows from the saved index, start date in the first column and end date
        /// in the second. It breaks the page with the same rule as DrawTimeCommands: the index is
        /// stored first, then the test checks whether another row fits below the bottom margin and
        /// footer.
        /// </summary>
        private bool DrawRanges(DrawingContext dc, ISwitchingProgram switchingProgram)
        {
            var nextPage = false;

            for (var actRange = _actRangeIndex; actRange < switchingProgram.DateRanges.Count(); actRange++)
            {
                var header1Left = LEFT_MARGIN + LEFT_MARGIN_WIDTH + LEFT_MARGIN_DISTANCE + DATA_DISTANCE_TO_LEFT_MARGIN;
                var dateRange = switchingProgram.DateRanges[actRange];

                //from
                var dataToRender = StringHelper.DateRangeToString(dateRange.StartDate, dateRange.StartMonthIsWildcard, dateRange.StartYearIsWildcard, dateRange.Name);
                var formattedText = PrintHelper.MakeFormattedText(dataToRender, TYPE_FACE, _fontSize);
                dc.DrawText(
                    formattedText,
                    new Point(header1Left, _currentY)
                    );
                // The width is recomputed for every row by measuring all ranges, which keeps rows
                // aligned with the header at the cost of repeated measuring.
                header1Left = header1Left + GetColumnWidthDateRange(switchingProgram);

                //to                
                dataToRender = StringHelper.DateRangeToString(dateRange.EndDate, dateRange.EndMonthIsWildcard, dateRange.EndYearIsWildcard, dateRange.Name);
                formattedText = PrintHelper.MakeFormattedText(dataToRender, TYPE_FACE, _fontSize);
                dc.DrawText(
                    formattedText,
                    new Point(header1Left, _currentY)
                    );

                _actRangeIndex = actRange + 1;
                _currentY += DATA_ROW_HEIGHT;
                if ((int)_currentY + DATA_ROW_HEIGHT > _pageSize.Height - BOTTOM_MARGIN - FOOTER_HEIGHT)
                {
                    nextPage = true;
                    break;
                }
            }
            return nextPage;
        }

        /// <summary>
        /// Uses the widest start-date text of all ranges plus padding, but never less than the time
        /// command type column. Example: if the widest start text measures 80 and the type column
        /// is 70 including padding, the result is max(70, 80 + 14) = 94. With no ranges it is just
        /// the type column width. End-date texts are not measured.
        /// </summary>
        private float GetColumnWidthDateRange(ISwitchingProgram switchingProgram)
        {
            var fWidth = 0f;

            foreach (var range in switchingProgram.DateRanges)
            {
                var dateRange = StringHelper.DateRangeToString(range.StartDate, range.StartMonthIsWildcard, range.StartYearIsWildcard, range.Name);
                var formattedText = PrintHelper.MakeFormattedText(dateRange, TYPE_FACE, _fontSize);
                fWidth = Math.Max(fWidth, (float)formattedText.Width);
            }

            var timeCommandTypeWidth = GetColumnWidthTimeCommandType();
            return Math.Max(timeCommandTypeWidth, fWidth + COLUMN_MARGIN);
        }

        #endregion
    }
}
