/*
 * Panel that lays out children in a masonry pattern. It fits as many equal-width columns as
 * MinColumnWidth and Spacing allow, and places each child in whichever column is currently
 * shortest. Measure works out the column count and width and stores them in fields. Arrange reuses
 * those fields and replays the same shortest-column choice, so it places children exactly where
 * measure counted them.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace Ralvelia.Views.Pages
{
    public class MasonryPanel : Panel
    {
        public static readonly DependencyProperty MinColumnWidthProperty =
            DependencyProperty.Register(nameof(MinColumnWidth), typeof(double), typeof(MasonryPanel),
                new FrameworkPropertyMetadata(320.0, FrameworkPropertyMetadataOptions.AffectsMeasure));

        public static readonly DependencyProperty SpacingProperty =
            DependencyProperty.Register(nameof(Spacing), typeof(double), typeof(MasonryPanel),
                new FrameworkPropertyMetadata(10.0, FrameworkPropertyMetadataOptions.AffectsMeasure));

        public double MinColumnWidth
        {
            get => (double)GetValue(MinColumnWidthProperty);
            set => SetValue(MinColumnWidthProperty, value);
        }

        public double Spacing
        {
            get => (double)GetValue(SpacingProperty);
            set => SetValue(SpacingProperty, value);
        }

        private int _columns = 1;
        private double _colWidth;

        protected override Size MeasureOverride(Size availableSize)
        {
            double width = double.IsInfinity(availableSize.Width) ? MinColumnWidth : availableSize.Width;
            // For example, with width 700, MinColumnWidth 320 and Spacing 10: (710)/(330) = 2.15,
            // which truncates to 2 columns. Each column is then (700-10)/2 = 345 wide. When width
            // is unbounded, it falls back to MinColumnWidth, which gives 1 column.
            _columns = Math.Max(1, (int)((width + Spacing) / (MinColumnWidth + Spacing)));
            _colWidth = (width - Spacing * (_columns - 1)) / _columns;

            double[] heights = new double[_columns];

            foreach (UIElement child in InternalChildren)
            {
                child.Measure(new Size(_colWidth, double.PositiveInfinity));
                int col = ShortestColumn(heights);
                // Each child adds its height plus one Spacing to its column. The return value
                // subtracts one Spacing to drop the trailing gap, and is floored at 0 when there
                // are no children.
                heights[col] += child.DesiredSize.Height + Spacing;
            }

            double maxH = 0;
            foreach (var h in heights) maxH = Math.Max(maxH, h);

            return new Size(width, Math.Max(0, maxH - Spacing));
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            // This relies on _columns and _colWidth from the latest measure pass, which layout
            // always runs before arrange.
            double[] heights = new double[_columns];

            foreach (UIElement child in InternalChildren)
            {
                int col = ShortestColumn(heights);

                child.Arrange(new Rect(
                    col * (_colWidth + Spacing),
                    heights[col],
                    _colWidth,
                    child.DesiredSize.Height));

                heights[col] += child.DesiredSize.Height + Spacing;
            }

            return finalSize;
        }

        private static int ShortestColumn(double[] heights)
        {
            // On ties, the lowest index wins, so the first children fill the columns from left to
            // right.
            int idx = 0;
            for (int i = 1; i < heights.Length; i++)
                if (heights[i] < heights[idx]) idx = i;
            return idx;
        }
    }
}
