using System.Linq;

namespace Ralvelia.Animations
{
    /// <summary>
    /// Animation transition types
    /// </summary>
    public enum TransitionType
    {
        /// <summary>Fade transition</summary>
        Fade = 0,
        /// <summary>Slide from right to left</summary>
        SlideLeft = 1,
        /// <summary>Slide from left to right</summary>
        SlideRight = 2,
        /// <summary>Slide from bottom to top</summary>
        SlideUp = 3,
        /// <summary>Slide from top to bottom</summary>
        SlideDown = 4,
        /// <summary>Combined fade and slide from right to left</summary>
        FadeSlideLeft = 5,
        /// <summary>Combined fade and slide from left to right</summary>
        FadeSlideRight = 6
    }
}
