/*
 * Renderer that hosts DrawView as the native control for ImageWithTouch. The view is created only
 * when there is no previous element. The element's DrawSettings are passed to SetupDrawItems on
 * attach and again on each DrawSettings property change.
 */
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Theatre;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using System.ComponentModel;

[assembly: ExportRenderer(typeof(Theatre.ImageWithTouch), typeof(Theatre.ImageWithTouchRenderer))]
namespace Theatre
{
    public class ImageWithTouchRenderer : ViewRenderer<ImageWithTouch, DrawView>
    {
        protected override void OnElementChanged(ElementChangedEventArgs<ImageWithTouch> e)
        {
            base.OnElementChanged(e);
            // Reusing the native view keeps the cached bitmap and scaling when the element is
            // swapped.
            if (e.OldElement == null)
                SetNativeControl(new DrawView(Context));
            if (e.NewElement != null)
                UpdateDrawSettingsControl();
        }

        protected override void OnElementPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            base.OnElementPropertyChanged(sender, e);

            if (e.PropertyName == ImageWithTouch.DrawSettingsProperty.PropertyName)
                UpdateDrawSettingsControl();
        }

        void UpdateDrawSettingsControl()
        {
            Control.SetupDrawItems(Element.DrawSettings);
        }

    }
}
