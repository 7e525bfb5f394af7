// Stand-in for the outside library GongSolutions.Wpf.DragDrop: only the members rensaRen calls, written from its
// callers; it hands the work on to WPF's own drag and drop (see DragDrop.cs).

using System;
using System.Windows;
using System.Windows.Markup;

[assembly: XmlnsDefinition("urn:gong-wpf-dragdrop", "GongSolutions.Wpf.DragDrop")]

namespace GongSolutions.Wpf.DragDrop
{
    /// <summary>
    /// Handler of drops on a control marked with DragDrop.IsDropTarget
    /// </summary>
    public interface IDropTarget
    {
        /// <summary>Part of the handler's contract; this stand-in shows no drop hints and never calls it.</summary>
        void DropHint(IDropHintInfo dropHintInfo);

        void DragEnter(IDropInfo dropInfo);

        /// <summary>Decides the <see cref="IDropInfo.Effects"/> (and adorner) for the current mouse position.</summary>
        void DragOver(IDropInfo dropInfo);

        void DragLeave(IDropInfo dropInfo);

        void Drop(IDropInfo dropInfo);
    }

    /// <summary>
    /// Drop hint state (used by no caller)
    /// </summary>
    public interface IDropHintInfo
    {
    }

    /// <summary>
    /// Drag state passed to the drop handler
    /// </summary>
    public interface IDropInfo
    {
        /// <summary>The dragged item</summary>
        object Data { get; }

        /// <summary>The item under the mouse, or null</summary>
        object TargetItem { get; }

        /// <summary>Where the mouse is relative to <see cref="TargetItem"/></summary>
        RelativeInsertPosition InsertPosition { get; }

        /// <summary>One of <see cref="DropTargetAdorners"/>, or null for none</summary>
        Type DropTargetAdorner { get; set; }

        /// <summary>The effects allowed at this position (None refuses the drop)</summary>
        DragDropEffects Effects { get; set; }

        /// <summary>Stored only</summary>
        bool AcceptChildItem { get; set; }
    }

    /// <summary>
    /// Mouse position relative to the target item
    /// </summary>
    [Flags]
    public enum RelativeInsertPosition
    {
        None = 0,
        BeforeTargetItem = 1,
        AfterTargetItem = 2,
        TargetItemCenter = 4,
    }

    /// <summary>
    /// Adorners the drop handler can ask for
    /// </summary>
    public static class DropTargetAdorners
    {
        /// <summary>A frame around the target item</summary>
        public static Type Highlight => typeof(DropTargetHighlightAdorner);

        /// <summary>A line before or after the target item</summary>
        public static Type Insert => typeof(DropTargetInsertionAdorner);
    }
}
