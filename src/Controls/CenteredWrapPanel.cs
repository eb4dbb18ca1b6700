/*
 * Lays out visible children in rows that wrap when the next child would go past the available
 * width, and centers each row horizontally. Measure and arrange apply the same wrap rule.
 * HorizontalSpacing goes between neighbours in a row and VerticalSpacing goes between rows.
 * Arrange reads the DesiredSize that measure stored on each child, so it depends on Avalonia
 * running measure before arrange.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;

namespace NordaFen.Controls
{
    public class CenteredWrapPanel : Panel
    {
        /// <summary>
        /// Gap between adjacent children on the same row; it is never added before the first child
        /// of a row.
        /// </summary>
        public static readonly StyledProperty<double> HorizontalSpacingProperty =
            AvaloniaProperty.Register<CenteredWrapPanel, double>(nameof(HorizontalSpacing), 0.0);

        public static readonly StyledProperty<double> VerticalSpacingProperty =
            AvaloniaProperty.Register<CenteredWrapPanel, double>(nameof(VerticalSpacing), 0.0);

        public double HorizontalSpacing
        {
            get => GetValue(HorizontalSpacingProperty);
            set => SetValue(HorizontalSpacingProperty, value);
        }

        public double VerticalSpacing
        {
            get => GetValue(VerticalSpacingProperty);
            set => SetValue(VerticalSpacingProperty, value);
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            double spacingX = HorizontalSpacing;
            double spacingY = VerticalSpacing;

            // An infinite width means nothing wraps: no sum of finite widths exceeds infinity, so
            // every child stays on one row.
            double maxWidth = double.IsPositiveInfinity(availableSize.Width)
                ? double.PositiveInfinity
                : availableSize.Width;

            double lineWidth = 0;
            double lineHeight = 0;
            double panelWidth = 0;
            double panelHeight = 0;
            bool hasItem = false;

            foreach (var child in Children)
            {
                if (!child.IsVisible) continue;

                // Each child is offered the full row width but unlimited height, so it reports its
                // natural height.
                child.Measure(new Size(maxWidth, double.PositiveInfinity));

                var desired = child.DesiredSize;
                double gapX = hasItem ? spacingX : 0;

                // A row always takes at least one child, even one wider than maxWidth, so no row
                // is ever empty. Example: with maxWidth 100, spacing 10 and widths 40, 40, 30, the
                // sum 40+10+40=90 fits, then 90+10+30=130 breaks, giving rows 90 and 30 wide.
                if (hasItem && lineWidth + gapX + desired.Width > maxWidth)
                {
                    panelWidth = Math.Max(panelWidth, lineWidth);
                    // Row spacing is added only once an earlier row has made panelHeight positive.
                    panelHeight += lineHeight + (panelHeight > 0 ? spacingY : 0);

                    lineWidth = desired.Width;
                    lineHeight = desired.Height;
                }
                else
                {
                    lineWidth += gapX + desired.Width;
                    lineHeight = Math.Max(lineHeight, desired.Height);
                }

                hasItem = true;
            }

            // Closes the last open row; with no visible children the panel measures as 0 by 0.
            if (hasItem)
            {
                panelWidth = Math.Max(panelWidth, lineWidth);
                panelHeight += lineHeight + (panelHeight > 0 ? spacingY : 0);
            }

            return new Size(panelWidth, panelHeight);
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            double spacingX = HorizontalSpacing;
            double spacingY = VerticalSpacing;

            // Hidden children are left out of every row and are never arranged.
            var visibleChildren = new List<Control>();
            foreach (var child in Children)
            {
                if (child.IsVisible)
                    visibleChildren.Add(child);
            }

            var lines = new List<List<Control>>();
            var currentLine = new List<Control>();
            double currentLineWidth = 0;

            foreach (var child in visibleChildren)
            {
                double childWidth = child.DesiredSize.Width;
                double gap = currentLine.Count > 0 ? spacingX : 0;

                // Same break test as measure, but against the final width, so the rows can differ
                // from the measured ones if finalSize differs from the measure constraint.
                if (currentLine.Count > 0 && currentLineWidth + gap + childWidth > finalSize.Width)
                {
                    lines.Add(currentLine);
                    currentLine = new List<Control> { child };
                    currentLineWidth = childWidth;
                }
                else
                {
                    currentLine.Add(child);
                    currentLineWidth += gap + childWidth;
                }
            }

            if (currentLine.Count > 0)
                lines.Add(currentLine);

            double y = 0;
            foreach (var line in lines)
            {
                double lineHeight = 0;
                double lineWidth = 0;

                foreach (var child in line)
                {
                    lineHeight = Math.Max(lineHeight, child.DesiredSize.Height);
                    lineWidth += child.DesiredSize.Width;
                }

                lineWidth += spacingX * Math.Max(0, line.Count - 1);

                // Centering offset; a row wider than the panel starts at 0 rather than at a
                // negative x. Example: width 200 and row width 90 give x = 55.
                double x = Math.Max(0, (finalSize.Width - lineWidth) / 2);

                foreach (var child in line)
                {
                    var size = child.DesiredSize;
                    // Each child gets its own desired size, is not stretched to the row height,
                    // and sits at the top of the row.
                    child.Arrange(new Rect(x, y, size.Width, size.Height));
                    x += size.Width + spacingX;
                }

                y += lineHeight + spacingY;
            }

            // Returns the whole offered size whatever the content needs.
            return finalSize;
        }
    }
}
