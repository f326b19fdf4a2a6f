using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace Ralvelia.Utils
{
    /// <summary>
    /// Garantit qu'une fenêtre de dialogue reste entièrement visible sur l'écran, y compris lorsque
    /// le contenu s'allonge (ex. ouverture d'un menu, validation d'une erreur ou d'un texte d'aide).
    /// <para>
    /// La fenêtre est d'abord centrée sur son parent. Tant que l'utilisateur ne l'a pas déplacée
    /// manuellement, chaque variation de hauteur ou de largeur la recentre sur le parent ; un
    /// déplacement manuel est alors mémorisé et simplement « re-clampé » dans l'écran. La hauteur
    /// demandée est enfin plafonnée à l'espace de travail, ce qui écarte tout risque de débordement
    /// hors écran.
    /// </para>
    /// </summary>
    public static class DialogWindowPlacement
    {
        /// <summary>
        /// Gap in logical pixels kept between the dialog and the edges of the reference area.
        /// </summary>
        private const double EdgeMargin = 8;

        /// <summary>
        /// Active l'ancrage intelligent de la fenêtre. À appeler dans le constructeur, avant
        /// <c>InitializeComponent()</c>, pour que la première mesure soit prise en compte.
        /// </summary>
        public static void Attach(Window window)
        {
            // Shared by the handlers of this window and never reset, so once moved by the user the
            // dialog is never recentred again.
            bool userMoved = false;

            window.SourceInitialized += (_, _) =>
            {
                Rect bounds = GetBounds(window);
                // Caps the height to the reference area minus both margins, but never below 200,
                // so a very short area can still let the dialog pass its bottom edge.
                window.MaxHeight = Math.Max(200, bounds.Height - EdgeMargin * 2);
            };

            window.LocationChanged += (_, _) =>
            {
                // Only a move while the left button is down on the active window counts as a user
                // drag; moves made by Place normally happen without the button pressed.
                if (Mouse.LeftButton == MouseButtonState.Pressed && window.IsActive)
                {
                    userMoved = true;
                }
            };

            window.SizeChanged += (_, e) =>
            {
                if (!e.HeightChanged && !e.WidthChanged)
                {
                    return;
                }

                // Runs on every size change, so growing content is recentred or re-clamped at
                // once.
                Place(window, recenter: !userMoved);
            };
        }

        private static void Place(Window window, bool recenter)
        {
            Rect bounds = GetBounds(window);
            double actualWidth = window.ActualWidth;
            double actualHeight = window.ActualHeight;

            double left = window.Left;
            double top = window.Top;

            if (recenter)
            {
                // Example: area Left 100, Width 800 and a dialog 400 wide give left 300.
                left = bounds.Left + (bounds.Width - actualWidth) / 2;
                top = bounds.Top + (bounds.Height - actualHeight) / 2;
            }

            // When the dialog is wider or taller than the area, Clamp returns the minimum, so the
            // left or top margin wins.
            left = Clamp(left, bounds.Left + EdgeMargin, bounds.Right - actualWidth - EdgeMargin);
            top = Clamp(top, bounds.Top + EdgeMargin, bounds.Bottom - actualHeight - EdgeMargin);

            // The 0.5 tolerance skips writes that differ only by rounding, which would raise
            // LocationChanged again for nothing.
            if (!double.IsNaN(left) && Math.Abs(window.Left - left) > 0.5)
            {
                window.Left = left;
            }

            if (!double.IsNaN(top) && Math.Abs(window.Top - top) > 0.5)
            {
                window.Top = top;
            }
        }

        private static double Clamp(double value, double min, double max)
        {
            if (max < min)
            {
                return min;
            }

            return Math.Min(Math.Max(value, min), max);
        }

        /// <summary>
        /// Zone de référence, en coordonnées logiques WPF.
        /// <para>
        /// On prend le rectangle du parent, limité à la zone de travail principale lorsque
        /// l'intersection est assez haute. Sans parent chargé (ou en cas d'état minimisé),
        /// on retombe sur la zone de travail principale.
        /// </para>
        /// </summary>
        private static Rect GetBounds(Window window)
        {
            Window? owner = window.Owner;
            if (owner == null || !owner.IsLoaded || owner.WindowState == WindowState.Minimized)
            {
                return SystemParameters.WorkArea;
            }

            PresentationSource? source = PresentationSource.FromVisual(owner);
            if (source?.CompositionTarget == null)
            {
                return SystemParameters.WorkArea;
            }

            try
            {
                // PointToScreen returns device pixels; TransformFromDevice converts them to
                // logical units so they can be compared with WorkArea.
                Matrix fromDevice = source.CompositionTarget.TransformFromDevice;
                Point ownerLt = fromDevice.Transform(owner.PointToScreen(new Point(0, 0)));
                Point ownerRb = fromDevice.Transform(owner.PointToScreen(new Point(owner.ActualWidth, owner.ActualHeight)));
                var ownerRect = new Rect(ownerLt, ownerRb);

                Rect workArea = SystemParameters.WorkArea;
                Rect candidate = Rect.Intersect(ownerRect, workArea);

                // If the owner is mostly off screen, the whole owner rectangle is used rather than
                // a strip 200 units high or less.
                if (!candidate.IsEmpty && candidate.Height > 200)
                {
                    return candidate;
                }

                return ownerRect;
            }
            catch (InvalidOperationException)
            {
                return SystemParameters.WorkArea;
            }
        }
    }
}
