/*
 * A Border that reacts only to drags whose data carries the "dgiviewer.source" format: it marks
 * them as copies and raises its own enter, leave and drop events, while other drags pass to the
 * base handlers untouched.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace DataVisualizerLib.UI
{
    public class DropTargetBorder : Border
    {
        public event EventHandler BorderDragEnter;
        public event EventHandler BorderDragLeave;
        public event EventHandler<DragEventArgs> BorderDrop;

        /// <summary>
        /// BorderDragEnter receives the drag args typed as plain EventArgs, so subscribers must
        /// cast to DragEventArgs to read the data.
        /// </summary>
        protected override void OnDragEnter(DragEventArgs e)
        {
            if (e.Data.GetDataPresent("dgiviewer.source"))
            {
                e.Handled = true;
                e.Effects = DragDropEffects.Copy;
                if (BorderDragEnter != null)
                {
                    BorderDragEnter(this, e);
                }
            }
            base.OnDragEnter(e);
        }

        /// <summary>
        /// The format check runs again on every move, so the Copy effect holds while the pointer
        /// stays over the border.
        /// </summary>
        protected override void OnDragOver(DragEventArgs e)
        {
            if (e.Data.GetDataPresent("dgiviewer.source"))
            {
                e.Handled = true;
                e.Effects = DragDropEffects.Copy;
            }
            base.OnDragOver(e);
        }

        protected override void OnDragLeave(DragEventArgs e)
        {
            if (e.Data.GetDataPresent("dgiviewer.source"))
            {
                e.Handled = true;
                e.Effects = DragDropEffects.None;
                if (BorderDragLeave != null)
                {
                    BorderDragLeave(this, e);
                }
            }
            base.OnDragLeave(e);
        }

        /// <summary>
        /// The drop data is not read here; BorderDrop subscribers get the full DragEventArgs and
        /// extract it themselves.
        /// </summary>
        protected override void OnDrop(DragEventArgs e)
        {
            if (e.Data.GetDataPresent("dgiviewer.source"))
            {
                e.Handled = true;
                if (BorderDrop != null)
                {
                    BorderDrop(this, e);
                }
            }
            base.OnDrop(e);
        }
    }
}
