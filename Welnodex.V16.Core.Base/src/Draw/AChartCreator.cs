using System.Collections.Generic;
using NGraphics;
using Welnodex.V16.Core.Interfaces.Common;
using Welnodex.V16.Core.Interfaces.Helper;

namespace Welnodex.V16.Core.Base.Draw
{
    /// <summary>
    ///     Base of the charts: holds the timer data and the parameters a chart draws from.
    /// </summary>
    public abstract class AChartCreator
    {
        #region Properties

        /// <summary>
        ///     Gets or sets the parameters the chart needs before it can draw.
        /// </summary>
        public List<ChartParameterType> RequiredParameter { get; set; }

        /// <summary>
        ///     Gets or sets the timer program to draw.
        /// </summary>
        public ITimerProgram TimerProgram { get; set; }

        /// <summary>
        ///     Gets or sets the timer settings.
        /// </summary>
        public ITimerSettings TimerSettings { get; set; }

        /// <summary>
        ///     Gets or sets the parameter values for the next draw.
        /// </summary>
        public ChartParameter Parameter { get; set; }

        #endregion

        /// <summary>
        ///     Draws the chart in the NGraphics canvas.
        /// </summary>
        /// <param name="canvas">Canvas to draw on.</param>
        /// <param name="rect">Rect of the canvas.</param>
        public abstract void Draw(ICanvas canvas, Rect rect);
    }
}
