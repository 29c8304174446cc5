/*
 * The three kinds of toast notification: success, error and info.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Windows;

namespace UI.Desktop.ViewModels;

public enum ToastKind
{
    Success,
    Error,
    Info
}
