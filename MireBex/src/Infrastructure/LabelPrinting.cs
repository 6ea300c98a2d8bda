/*
 * Turns a list of products with copy counts into a printable fixed document of labels and sends it
 * to a printer. BuildDocument sizes the document from the label media and fills it with pages from
 * BuildPages. BuildPages expands the counts into single copies and places each copy in a grid
 * slot, with the visual for each copy coming from BuildLabel. BuildLabel picks a template, and
 * Render draws that template's elements from the values FieldsFor supplies, with barcodes drawn by
 * BarcodeElement. Print sends a finished document to a queue found by name, and Printers lists the
 * names to choose from; every size passes through Mm.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Printing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;
using MireBex.Core.Models;
using MireBex.Core.Printing;

namespace MireBex.Infrastructure
{
    /// <summary>Lays out product labels on pages and sends them to a printer.</summary>
    public static class LabelPrinting
    {
        /// <summary>
        /// Device-independent pixels per millimetre: 96 per inch divided by 25.4 mm per inch.
        /// </summary>
        private const double DipPerMm = 3.7795275590551185;

        /// <summary>
        /// For example, a 50 mm label width becomes about 189 DIP.
        /// </summary>
        public static double Mm(double mm) => mm * DipPerMm;

        /// <summary>
        /// A product with a non-blank barcode is encoded from that barcode, otherwise from its
        /// code; callers here treat a null pattern as no barcode.
        /// </summary>
        public static BarcodePattern BarcodeFor(Product p) =>
            Barcodes.Encode(!string.IsNullOrWhiteSpace(p.Barcode) ? p.Barcode : p.Code);

        /// <summary>Name of the first running promotion (other than a threshold one) that applies to the product.</summary>
        public static string PromotionFor(Product p, IEnumerable<Promotion> running)
        {
            // The product is wrapped as a cart line so PromotionEngine.Matches can test it the way
            // it tests a line.
            var line = Core.Pricing.CartLine.FromProduct(p);
            // Threshold promotions are never chosen, and the order of running decides which match
            // wins; null when nothing matches.
            return running.FirstOrDefault(x => x.Kind != "threshold" && Core.Pricing.PromotionEngine.Matches(x, line))?.Name;
        }

        public static FixedDocument BuildDocument(IList<KeyValuePair<Product, int>> products, LabelLayout layout,
                                                  string template, int skip, bool rotate90 = false)
        {
            var media = LabelMedia.For(layout.PageWidth, layout.PageHeight, layout.IsSheet, rotate90);
            var doc = new FixedDocument();
            // Print later copies this page size into the print ticket, so it must come from the
            // same media as the pages.
            doc.DocumentPaginator.PageSize = new Size(Mm(media.Width), Mm(media.Height));
            foreach (var page in BuildPages(products, layout, template, skip, rotate90))
                doc.Pages.Add(new PageContent { Child = page });
            return doc;
        }

        /// <summary>One label per copy; on a sheet the first <paramref name="skip"/> places are left empty.</summary>
        public static List<FixedPage> BuildPages(IList<KeyValuePair<Product, int>> products, LabelLayout layout,
                                                 string template, int skip, bool rotate90 = false)
        {
            var media = LabelMedia.For(layout.PageWidth, layout.PageHeight, layout.IsSheet, rotate90);
            var running = AppHost.Services.Promotions.GetRunning(DateTime.Now);
            // Each product is repeated by its count, and zero or negative counts give no copies:
            // {A:2, B:1} becomes A, A, B.
            var copies = products.SelectMany(kv => Enumerable.Repeat(kv.Key, Math.Max(0, kv.Value))).ToList();
            var pages = new List<FixedPage>();
            // On sheets, skip is clamped to 0..PerPage-1 so the first page keeps at least one
            // place, e.g. PerPage 24 and skip 30 give slot 23; rolls ignore skip.
            int slot = layout.IsSheet ? Math.Max(0, Math.Min(skip, layout.PerPage - 1)) : 0;
            FixedPage page = null;
            foreach (var product in copies)
            {
                // A page is opened for the first copy and whenever the previous one is full; the
                // slot resets only then, so the skipped places affect the first page alone.
                if (page == null || slot >= layout.PerPage)
                {
                    page = new FixedPage { Width = Mm(media.Width), Height = Mm(media.Height), Background = Brushes.White };
                    pages.Add(page);
                    if (slot >= layout.PerPage) slot = 0;
                }
                // Slots fill row by row: with 3 columns, slot 7 is column 1 of row 2.
                int column = slot % layout.Columns;
                int row = slot / layout.Columns;
                var label = BuildLabel(product, layout, template, PromotionFor(product, running));
                if (media.Rotated)
                    label.LayoutTransform = new RotateTransform(90);
                // Offset is margin plus column times label width and gap, e.g. margin 5, width 60,
                // gap 2, column 2 gives 5 + 2 × 62 = 129 mm.
                FixedPage.SetLeft(label, Mm(layout.MarginLeft + column * (layout.LabelWidth + layout.GapX)));
                FixedPage.SetTop(label, Mm(layout.MarginTop + row * (layout.LabelHeight + layout.GapY)));
                page.Children.Add(label);
                slot++;
            }
            return pages;
        }

        /// <summary>
        /// Templates come from the device manager's catalog when it has one, else from the built-in
        /// catalog, looked up by id.
        /// </summary>
        public static FrameworkElement BuildLabel(Product p, LabelLayout layout, string templateId, string promotion) =>
            BuildLabel(p, layout, (MireBex.Devices.DeviceManager.LabelTemplates ?? LabelTemplateCatalog.BuiltIn).Get(templateId), promotion);

        /// <summary>A custom template that fails to render falls back to the built-in one with the same id.</summary>
        public static FrameworkElement BuildLabel(Product p, LabelLayout layout, LabelTemplate template, string promotion)
        {
            try
            {
                // Only a failure from a custom template is caught here; built-in templates, and a
                // null template, let the exception propagate.
                return Render(p, layout, template, promotion);
            }
            catch (Exception ex) when (template != null && !template.IsBuiltIn)
            {
                Log.Error("Label template " + template.Source, ex);
                // The fallback render is not guarded, so a failing built-in template still throws
                // to the caller.
                return Render(p, layout, LabelTemplateCatalog.BuiltIn.Get(template.Id), promotion);
            }
        }

        /// <summary>The values a label template can refer to.</summary>
        public static Dictionary<string, string> FieldsFor(Product p, string promotion)
        {
            // A weighed product with a blank unit reads as "kg"; any other blank unit stays empty.
            var unit = string.IsNullOrWhiteSpace(p.Unit) ? (p.SoldByWeight ? "kg" : "") : p.Unit;
            var price = Loc.Money(p.Price);
            // Missing values are empty strings rather than null; for weighed products "price" is
            // the amount with " /unit" appended, and "price.unit" carries the same suffix alone.
            return new Dictionary<string, string>
            {
                ["product.name"] = p.Name,
                ["product.code"] = p.Code,
                ["product.barcode"] = p.Barcode,
                ["product.unit"] = unit,
                ["product.category"] = p.CategoryName,
                ["product.description"] = p.Description,
                ["price"] = price + (p.SoldByWeight ? " /" + unit : ""),
                ["price.amount"] = price,
                ["price.unit"] = p.SoldByWeight ? "/" + unit : "",
                ["weighed"] = p.SoldByWeight ? "true" : "",
                ["promotion"] = promotion ?? "",
                ["deposit"] = p.DepositAmount > 0m ? Loc.Money(p.DepositAmount) : "",
                ["barcode"] = BarcodeFor(p)?.Text ?? "",
                ["store.name"] = AppHost.Services == null ? "" : AppHost.Store.StoreName,
                ["date"] = DateTime.Today.ToString("d", Loc.Culture),
            };
        }

        private static FrameworkElement Render(Product p, LabelLayout layout, LabelTemplate template, string promotion)
        {
            double width = Mm(layout.LabelWidth);
            double height = Mm(layout.LabelHeight);
            // Padding is the template's fraction of label height (default 0.06) capped at 2 mm: a
            // 30 mm label gets 1.8 mm, a 40 mm label gets 2 mm.
            double padding = Math.Min(Mm(2), height * (template.Padding > 0 ? template.Padding : 0.06));
            var fields = FieldsFor(p, promotion);
            var barcode = BarcodeFor(p);
            var font = new FontFamily("Segoe UI, Microsoft YaHei UI, Arial");
            // ClipToBounds keeps oversized elements from drawing past the label onto its
            // neighbours.
            var root = new Grid { Width = width, Height = height, Background = Brushes.White, ClipToBounds = true };
            var canvas = new Canvas { Margin = new Thickness(padding) };
            root.Children.Add(canvas);
            // Element X, Y, W and H are fractions of this inner area: on a 50 mm wide label with 2
            // mm padding, X 0.5 sits 23 mm in from the padded edge.
            double innerWidth = width - 2 * padding;
            double innerHeight = height - 2 * padding;

            foreach (var element in template.Elements)
            {
                // An element whose condition fails adds no cell at all.
                if (!LabelFields.Condition(element.If, fields)) continue;

                var cell = new Grid
                {
                    Width = Math.Max(0, element.W * innerWidth),
                    Height = Math.Max(0, element.H * innerHeight)
                };
                Canvas.SetLeft(cell, element.X * innerWidth);
                Canvas.SetTop(cell, element.Y * innerHeight);

                var horizontal = element.Align == "center" ? HorizontalAlignment.Center
                               : element.Align == "right" ? HorizontalAlignment.Right : HorizontalAlignment.Left;
                var vertical = element.VAlign == "center" ? VerticalAlignment.Center
                             : element.VAlign == "bottom" ? VerticalAlignment.Bottom : VerticalAlignment.Top;
                var weight = element.Weight == "bold" ? FontWeights.Bold
                           : element.Weight == "semibold" ? FontWeights.SemiBold : FontWeights.Normal;

                // An unrecognised type still adds its empty, positioned cell.
                switch (element.Type)
                {
                    case "text":
                    {
                        var text = LabelFields.Fill(element.Text, fields, Loc.T);
                        // continue skips adding the cell, so blank text leaves no trace on the
                        // label.
                        if (string.IsNullOrWhiteSpace(text)) continue;
                        // Font size is a fraction of the full label height, not the inner one: 0.2
                        // on a 30 mm label gives 6 mm text.
                        double size = element.Size * height;
                        int lines = Math.Max(1, element.Lines);
                        var block = new TextBlock
                        {
                            Text = text,
                            FontFamily = font,
                            FontSize = size,
                            FontWeight = weight,
                            Foreground = Brushes.Black,
                            TextAlignment = element.Align == "center" ? TextAlignment.Center
                                          : element.Align == "right" ? TextAlignment.Right : TextAlignment.Left,
                            HorizontalAlignment = horizontal,
                            VerticalAlignment = vertical
                        };
                        if (element.Fit && lines == 1)
                        {
                            // The Viewbox only shrinks the single line to fit the cell and never
                            // enlarges it.
                            cell.Children.Add(new Viewbox
                            {
                                Stretch = Stretch.Uniform,
                                StretchDirection = StretchDirection.DownOnly,
                                HorizontalAlignment = horizontal,
                                VerticalAlignment = vertical,
                                Child = block
                            });
                        }
                        else
                        {
                            // Without fitting, text is capped at the requested number of lines,
                            // allowing 1.4 times the font size per line, and cut with an ellipsis.
                            block.TextTrimming = TextTrimming.CharacterEllipsis;
                            block.TextWrapping = lines > 1 ? TextWrapping.Wrap : TextWrapping.NoWrap;
                            block.MaxHeight = size * 1.4 * lines;
                            cell.Children.Add(block);
                        }
                        break;
                    }
                    case "tag":
                    {
                        var text = LabelFields.Fill(element.Text, fields, Loc.T);
                        if (string.IsNullOrWhiteSpace(text)) continue;
                        cell.Children.Add(new Border
                        {
                            Background = Brushes.Black,
                            CornerRadius = new CornerRadius(2),
                            Padding = new Thickness(padding / 2, 0, padding / 2, 0),
                            HorizontalAlignment = horizontal,
                            VerticalAlignment = vertical,
                            MaxWidth = cell.Width,
                            Child = new TextBlock
                            {
                                Text = text,
                                FontFamily = font,
                                FontSize = element.Size * height,
                                FontWeight = element.Weight == null ? FontWeights.Bold : weight,
                                Foreground = Brushes.White,
                                TextTrimming = TextTrimming.CharacterEllipsis
                            }
                        });
                        break;
                    }
                    case "barcode":
                        if (barcode == null) continue;
                        // Size here sets the caption text size, so a tag-less barcode with size
                        // zero has no caption.
                        cell.Children.Add(BarcodeElement(barcode, element.Size * height));
                        break;
                    case "line":
                    {
                        // Thickness defaults to 0.3 mm; a zero W makes a vertical line that thick,
                        // a zero H a horizontal one.
                        double thickness = Mm(element.Thickness > 0 ? element.Thickness : 0.3);
                        cell.Width = element.W > 0 ? element.W * innerWidth : thickness;
                        cell.Height = element.H > 0 ? element.H * innerHeight : thickness;
                        cell.Children.Add(new Rectangle { Fill = Brushes.Black });
                        break;
                    }
                    case "box":
                        cell.Children.Add(new Border
                        {
                            BorderBrush = Brushes.Black,
                            BorderThickness = new Thickness(Mm(element.Thickness > 0 ? element.Thickness : 0.3)),
                            CornerRadius = new CornerRadius(Mm(0.8))
                        });
                        break;
                }
                canvas.Children.Add(cell);
            }
            return root;
        }

        /// <summary>The bars stretched to fill the space, with the human-readable text under them
        /// when <paramref name="textSize"/> is above zero.</summary>
        public static FrameworkElement BarcodeElement(BarcodePattern pattern, double textSize)
        {
            var bars = new GeometryGroup();
            // Runs of dark modules become single rectangles in module units, one unit high:
            // modules 1101 give bars spanning 0 to 2 and 3 to 4.
            for (int i = 0; i < pattern.Modules.Length; i++)
            {
                if (!pattern.Modules[i]) continue;
                int start = i;
                while (i + 1 < pattern.Modules.Length && pattern.Modules[i + 1]) i++;
                bars.Children.Add(new RectangleGeometry(new Rect(start, 0, i - start + 1, 1)));
            }
            // Freezing makes the geometry read-only, which WPF can render without tracking
            // changes.
            bars.Freeze();

            var grid = new Grid();
            // Star columns keep the quiet zones in proportion as the bars stretch: quiet zone 10
            // and 95 modules give the bars 95/115 of the width.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(pattern.QuietZone, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(pattern.Modules.Length, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(pattern.QuietZone, GridUnitType.Star) });
            // Stretch Fill scales the module-unit geometry to the middle column's size.
            var path = new Path { Data = bars, Fill = Brushes.Black, Stretch = Stretch.Fill, SnapsToDevicePixels = true };
            Grid.SetColumn(path, 1);
            grid.Children.Add(path);

            var caption = new TextBlock
            {
                Text = pattern.Text,
                FontFamily = new FontFamily("Consolas, Arial"),
                FontSize = textSize,
                Foreground = Brushes.Black,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            var panel = new DockPanel();
            // The caption is docked at the bottom before the grid is added, because a DockPanel's
            // last child fills the remaining space.
            if (textSize > 0)
            {
                var box = new Viewbox { Stretch = Stretch.Uniform, StretchDirection = StretchDirection.DownOnly, Child = caption };
                DockPanel.SetDock(box, Dock.Bottom);
                panel.Children.Add(box);
            }
            panel.Children.Add(grid);
            return panel;
        }

        /// <summary>Prints on the named printer when it is found, on the default one otherwise,
        /// at the document's own page size.</summary>
        public static void Print(FixedDocument doc, string printerName)
        {
            var dialog = new PrintDialog();
            if (!string.IsNullOrWhiteSpace(printerName))
            {
                using (var server = new LocalPrintServer())
                {
                    // A printer matches on either full or short name, first match winning; when
                    // none matches the dialog keeps its default queue.
                    var queue = server.GetPrintQueues(new[] { EnumeratedPrintQueueTypes.Local, EnumeratedPrintQueueTypes.Connections })
                                      .FirstOrDefault(q => q.FullName == printerName || q.Name == printerName);
                    if (queue != null) dialog.PrintQueue = queue;
                }
            }
            var ticket = dialog.PrintTicket ?? new PrintTicket();
            var size = doc.DocumentPaginator.PageSize;
            // PageMediaSize takes 1/96-inch units, the same as the paginator's page size, so the
            // label size carries over unchanged.
            ticket.PageMediaSize = new PageMediaSize(size.Width, size.Height);
            // Portrait is forced because any rotation is already applied to the labels themselves.
            ticket.PageOrientation = PageOrientation.Portrait;
            dialog.PrintTicket = ticket;
            dialog.PrintDocument(doc.DocumentPaginator, "ELLETOR Labels");
        }

        /// <summary>Names of the local and connected printers, sorted; empty if they cannot be listed.</summary>
        public static List<string> Printers()
        {
            try
            {
                using (var server = new LocalPrintServer())
                {
                    // Full names are listed so they can be matched by Print's full-name
                    // comparison.
                    return server.GetPrintQueues(new[] { EnumeratedPrintQueueTypes.Local, EnumeratedPrintQueueTypes.Connections })
                                 .Select(q => q.FullName)
                                 .OrderBy(n => n)
                                 .ToList();
                }
            }
            catch (Exception ex)
            {
                // Any failure enumerating queues is logged and yields an empty list instead of an
                // exception.
                Log.Error("List printers failed", ex);
                return new List<string>();
            }
        }
    }
}
