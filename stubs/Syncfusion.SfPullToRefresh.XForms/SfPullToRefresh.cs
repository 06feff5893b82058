// Stand-in for Syncfusion's SfPullToRefresh (Syncfusion.SfPullToRefresh.XForms): hosts its content as a child and plays the user's pull.
using System;
using Xamarin.Forms;

namespace Syncfusion.SfPullToRefresh.XForms
{
    public class SfPullToRefresh : ContentView
    {
        public event EventHandler<RefreshingEventArgs> Refreshing;

        /// <summary>
        /// Hosted as Content, so the views in it inherit this control's BindingContext.
        /// </summary>
        public View PullableContent
        {
            get => Content;
            set => Content = value;
        }

        public bool IsRefreshing { get; set; }

        public Color ProgressBackgroundColor { get; set; }

        public Color ProgressStrokeColor { get; set; }

        public double RefreshContentHeight { get; set; }

        public double RefreshContentWidth { get; set; }

        public TransitionType TransitionMode { get; set; }

        /// <summary>
        /// Plays a user pulling the content down: IsRefreshing turns on and Refreshing is raised.
        /// </summary>
        public void PlayPull()
        {
            IsRefreshing = true;
            Refreshing?.Invoke(this, new RefreshingEventArgs());
        }
    }

    public class RefreshingEventArgs : EventArgs
    {
    }

    public enum TransitionType
    {
        SlideOnTop,
        Push,
    }
}
