/*
 * Provides disposable scopes and an overlay used while the CAD document or the CAD application
 * window is being driven. ActiveLayerDisposable switches the document's active layer and, on
 * disposal, restores the earlier layer and deletes the one it switched to. FocusDisposable hides
 * the current window unless it is the main window, activates the CAD application's window and
 * darkens the main window with a CADAdorner showing a message. Disposing it restores the window,
 * focuses it again and removes the overlay. If the hidden window closes first, the interop is
 * detached and the same cleanup runs.
 */
using LorsaRa.Common;
using LorsaRa.Math.LinearAlgebra;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using LorsaRa.UI.WPF;
using System;

namespace BuildingDesign.CAD
{
    using WW.Cad.Model;
    using WW.Cad.Model.Entities;
    using WW.Cad.Model.Tables;
    using WW.Math;

    public abstract partial class CADInteropBase : ICADInterop
    {
        private partial class ActiveLayerDisposable : IDisposable
        {
            public ActiveLayerDisposable(CADInteropBase interop, string layerName)
            {
                _interop = interop;
                // The previous layer is captured before switching, so Dispose can compare the two
                // layers and restore the earlier one.
                _cachedLayer = interop.Document.ActiveLayer;
                interop.SetActiveLayer(layerName);
                _tmpLayer = interop.Document.ActiveLayer;
            }

            public void Dispose()
            {
                try
                {
                    // When the requested layer was already active, both references match, and
                    // nothing is restored or deleted.
                    if (_tmpLayer == null || object.ReferenceEquals(_tmpLayer, _cachedLayer))
                    {
                        return;
                    }
                    // The earlier layer is made active before the temporary one is deleted, so the
                    // deleted layer is never the active one.
                    _interop.Document.ActiveLayer = _cachedLayer;
                    _tmpLayer.Delete();
                }
                catch (System.Exception ex)
                {
                    // Exceptions are logged instead of rethrown, so leaving a using block never
                    // fails because of cleanup.
                    ApplicationLog.Instance.AddException(ex);
                }
            }
        }

        /// <summary>
        /// Covers the adorned element with a 65%-opaque black rectangle and draws the given text in
        /// white.
        /// </summary>
        public class CADAdorner : Adorner
        {
            private UIElement _adornedElement;

            private SolidColorBrush _brush;

            private SolidColorBrush _textBrush;

            private FormattedText _formatedText;

            public CADAdorner(UIElement adornedElement, string? text) : base(adornedElement)
            {
                _adornedElement = adornedElement;
                _brush = new SolidColorBrush(Colors.Black)
                {
                    Opacity = 0.65
                };
                _textBrush = new SolidColorBrush(Colors.White);
                // First throws when no installed font family has the source name "Arial", compared
                // without regard to case.
                var typeface = new Typeface(
                    Fonts.SystemFontFamilies.First(f => string.Equals(f.Source, "Arial", StringComparison.InvariantCultureIgnoreCase)),
                    FontStyles.Normal,
                    FontWeights.Light,
                    FontStretches.Normal);

                // A null text becomes an empty string, so the adorner still renders the dark
                // rectangle.
                _formatedText = new FormattedText(
                     text ?? string.Empty,
                     System.Globalization.CultureInfo.CurrentCulture,
                     FlowDirection.LeftToRight,
                     typeface,
                     16,
                     _textBrush,
                     AppInitialization.Instance.DpiRatio);
            }

            protected override void OnRender(DrawingContext drawingContext)
            {
                base.OnRender(drawingContext);
                drawingContext.DrawRectangle(_brush, null, new Rect(_adornedElement.RenderSize));
                // The text's top-left corner is placed at the element's centre point, half its
                // width and half its height.
                var point = new Point(_adornedElement.RenderSize.Width / 2, _adornedElement.RenderSize.Height / 2);
                drawingContext.DrawText(_formatedText, point);
            }
        }

        private class FocusDisposable : IDisposable
        {
            private bool _isDisposed;
            private Window? _window;

            private AdornerLayer? _adornerLayer;

            private CADAdorner? _adorner;

            private CADInteropBase _cadInterop;

            public FocusDisposable(dynamic app, string? adornerText, CADInteropBase cadInterop)
            {
                _cadInterop = cadInterop;

                _window = LorsaRa.UI.WPF.Helper.GetCurrentWindow();
                // Only a secondary window is hidden, by zero opacity and no border. Its Closed
                // event is watched so that closing it during the scope detaches the interop.
                if (!object.ReferenceEquals(_window, Application.Current.MainWindow))
                {
                    _window.Opacity = 0;
                    _window.WindowStyle = WindowStyle.None;
                    _window.Closed += OnWindowClosed;
                }

                try
                {
                    //// activate cad window
                    WindowOperations.ActivateWindow((nint)app.HWND);

                    //// add adorner
                    UIElement? element = null;
                    // Descendants of the main window are searched in order. The first UIElement
                    // that has an adorner layer is the one that gets covered, and no overlay is
                    // added when none has a layer.
                    foreach (var child in Application.Current.MainWindow.AllChildren(true).OfType<UIElement>())
                    {
                        _adornerLayer = AdornerLayer.GetAdornerLayer(child);
                        if (_adornerLayer is null)
                        {
                            continue;
                        }
                        element = child;
                        break;
                    }

                    if (_adornerLayer is not null)
                    {
                        _adorner = new CADAdorner(element, adornerText);
                        _adornerLayer.Add(_adorner);
                    }
                }
                catch (System.Exception ex)
                {
                    ApplicationLog.Instance.AddException(ex);
                }
            }

            public void Dispose()
            {
                // Dispose runs its cleanup at most once. It can be reached both from a caller and
                // from OnWindowClosed.
                if (_isDisposed)
                {
                    return;
                }

                _isDisposed = true;
                // The interop reference is cleared first, so a later close event cannot detach it
                // again.
                _cadInterop = null;

                try
                {
                    if (_window is null)
                    {
                        return;
                    }

                    // Unsubscribing here keeps the close handler from calling Dispose again after
                    // cleanup.
                    _window.Closed -= OnWindowClosed;

                    if (!object.ReferenceEquals(_window, Application.Current.MainWindow))
                    {
                        _window.Opacity = 1;
                        _window.WindowStyle = WindowStyle.SingleBorderWindow;
                    }

                    // Focus returns from the CAD application to the window that was current when
                    // the scope began.
                    WindowOperations.ActivateWindow(WindowOperations.WindowToHwnd(_window));

                    _window = null;

                    if (_adornerLayer is not null && _adorner is not null)
                    {
                        _adornerLayer.Remove(_adorner);
                        _adorner = null;
                    }
                }
                catch (System.Exception ex)
                {
                    ApplicationLog.Instance.AddException(ex);
                }
            }

            private void OnWindowClosed(object? sender, EventArgs e)
            {
                if (!(_cadInterop is null))
                {
                    // The window was closed while the scope was active, so the interop is detached
                    // before the normal cleanup runs.
                    _cadInterop.Detach();
                    _cadInterop = null;
                }
                Dispose();
            }
        }

        private class NoOpDisposable : IDisposable
        {
            /// <summary>
            /// The body is empty. It serves where an IDisposable is required but no state needs
            /// restoring.
            /// </summary>
            public void Dispose()
            {
            }
        }
    }
}
