/*
 * Declares an immutable record that pairs an optional source peer and an optional target peer,
 * each with a generation number.
 */
using System;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Windows;
using ZalroLia.Core;
using ZalroLia.Core.Clipboard;
using WinFormsClipboard = System.Windows.Forms.Clipboard;
using WinFormsDataObject = System.Windows.Forms.DataObject;

namespace ZalroLia.Windows.Input;

/// <summary>
/// Record equality compares all four values, so two instances match only when both peers and both
/// generations are equal.
/// </summary>
internal sealed record ClipboardTraversal(
    Guid? SourcePeer,
    int SourceGeneration,
    Guid? TargetPeer,
    int TargetGeneration);
