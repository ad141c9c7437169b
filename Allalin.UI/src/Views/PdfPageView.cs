/*
 * Shows one PDF page slot, taken from the DataContext, as a fixed-size bordered box with the
 * rendered image and a status caption layered on top. Swapping slots moves the property-change
 * subscription and releases the old slot. A render is requested whenever a slot is set or the view
 * joins a visual tree, and the slot is released on detach.
 */
using System;
using System.ComponentModel;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Allalin.UI.ViewModels;

namespace Allalin.UI.Views;

/// <summary>Sized placeholder and rendered image for one real PDF page.</summary>
public sealed class PdfPageView : Border
{
    private readonly Image _image;
    private readonly TextBlock _status;
    private PdfPageSlot _slot;

    public PdfPageView()
    {
        _image = new Image { Stretch = Stretch.Uniform };
        _status = new TextBlock
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            Margin = new(12)
        };
        _status.Classes.Add("caption");
        BorderThickness = new(1);
        // The dynamic resource bindings let the border and background follow theme resource
        // changes.
        this[!BorderBrushProperty] = new DynamicResourceExtension("SystemControlForegroundBaseLowBrush");
        this[!BackgroundProperty] = new DynamicResourceExtension("SystemControlBackgroundAltHighBrush");
        // Both children share one Grid cell, so the caption overlays the image.
        Child = new Grid { Children = { _image, _status } };
    }

    internal PdfPageSlot Slot => _slot;
    internal Image PageImage => _image;

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        Show(DataContext as PdfPageSlot);
    }
    protected override void OnAttachedToVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
    { base.OnAttachedToVisualTree(e); Request(); }
    protected override void OnDetachedFromVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
    { base.OnDetachedFromVisualTree(e); _slot?.Release(); }

    private void Show(PdfPageSlot slot)
    {
        // Returning early on the same slot avoids releasing and re-requesting it when the
        // DataContext is reassigned.
        if (ReferenceEquals(slot, _slot)) return;
        if (_slot is not null) { _slot.PropertyChanged -= OnSlotChanged; _slot.Release(); }
        _slot = slot;
        if (slot is not null)
        {
            slot.PropertyChanged += OnSlotChanged;
            // Sizing from the slot reserves layout space before any image exists.
            Width = slot.Width; Height = slot.Height;
            AutomationProperties.SetName(this, slot.Label);
        }
        // Refresh also runs for a null slot, clearing the image and hiding the caption.
        Refresh(); Request();
    }
    private void Request()
    {
        // No render is requested while detached; attaching calls this again. Scaling falls back to
        // 1 without a top level.
        if (_slot is not null && VisualRoot is not null)
            _slot.EnsureRenderedAsync(TopLevel.GetTopLevel(this)?.RenderScaling ?? 1d);
    }
    private void OnSlotChanged(object sender, PropertyChangedEventArgs e) => Refresh();
    private void Refresh()
    {
        _image.Source = PreviewImageConverter.Instance.Convert(_slot?.Image, typeof(IImage), null,
            System.Globalization.CultureInfo.CurrentCulture) as IImage;
        // A failure message wins; otherwise DrawingText shows only while there is no image; with
        // an image and no failure, the caption is hidden.
        string text = _slot?.Failure ?? (_slot?.Image is null ? _slot?.DrawingText : null);
        _status.Text = text;
        _status.IsVisible = text is not null;
    }
}
