namespace PcToPhoneWindow.ViewModel
{
    /// <summary>
    /// Sizes, in WPF units, of the phone view's parts around the mirrored phone screen: the frame
    /// above it (TopFrame), the touch-button bar below it (BottomFrame), the gap at its left
    /// (LeftMargin), the tool bar at its right in portrait (RightFrame) and the left plus right
    /// gaps together (HorizontalMargin). The sizes are designed for the 1168-high layout that
    /// AToWView scales from and follow the work-area height set through SetNewScreen.
    /// </summary>
    public class ViewSetting
    {
        private const double DesignHeight = 1168;
        private double scale = 1;

        public double TopFrame
        {
            get { return 48 * scale; }
        }

        public double BottomFrame
        {
            get { return 56 * scale; }
        }

        public double LeftMargin
        {
            get { return 16 * scale; }
        }

        public double RightFrame
        {
            get { return 56 * scale; }
        }

        public double HorizontalMargin
        {
            get { return LeftMargin * 2; }
        }

        /// <summary>
        /// Recalculates the sizes for a new work area; only its height changes them.
        /// </summary>
        public void SetNewScreen(double width, double height)
        {
            scale = height / DesignHeight;
        }
    }
}
