/*
 * Maps a pixels-per-minute scale to an integer step, where larger scales get smaller steps.
 */
namespace Welnodex.V16.Core.Base.Draw.Helper
{
    public static class DrawChartHelper
    {
        public static int GetStep(double pixelPerMinute)
        {
            int result = 240;
            // The first threshold exceeded wins, so 30 gives 5, and anything at or below 0.66667,
            // including zero or negative input, keeps 240.
            if (pixelPerMinute > 120) result = 1;
            else if (pixelPerMinute > 24) result = 5;
            else if (pixelPerMinute > 12) result = 10;
            else if (pixelPerMinute > 4) result = 30;
            else if (pixelPerMinute > 2) result = 60;
            else if (pixelPerMinute > 1) result = 120;
            else if (pixelPerMinute > 0.66667) result = 180;
            return result;
        }
    }
}
