/*
 * Shows in-app notifications as a newest-first list bound to the control itself. Attach routes
 * each toast raised by the service onto the UI thread, where ShowToast wraps it in a row view
 * model, puts it at the top and schedules its removal after the toast's duration. A row's Dismiss
 * command removes it sooner through the same path.
 */
using ZENVEVAN.Core.Interfaces;
using ZENVEVAN.Core.Models;
using Avalonia.Controls;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Collections.ObjectModel;

namespace ZenveVan.Mac.Views;

public partial class InAppToastHost : UserControl
{
    public ObservableCollection<ToastItemViewModel> Toasts { get; } = new();

    public InAppToastHost()
    {
        InitializeComponent();
        // Lets the XAML bind straight to Toasts without a separate view model.
        DataContext = this;
    }

    public void Attach(IInAppToastService toastService)
    {
        // Posting to the UI thread keeps every change to the bound collection on that thread.
        toastService.ToastRequested += (_, toast) =>
            Dispatcher.UIThread.Post(() => ShowToast(toast));
    }

    private void ShowToast(InAppToast toast)
    {
        var item  = new ToastItemViewModel(toast, _ => RemoveToast(_));
        Toasts.Insert(0, item);
        // If the row was already dismissed, this later Remove finds nothing and leaves the list
        // unchanged.
        DispatcherTimer.RunOnce(() => RemoveToast(item), toast.Duration);
    }

    private void RemoveToast(ToastItemViewModel item) => Toasts.Remove(item);

    /// <summary>Display-only view model for a single in-app notification row.</summary>
    public partial class ToastItemViewModel : ObservableObject
    {
        private readonly Action<ToastItemViewModel> _dismiss;

        public ToastItemViewModel(InAppToast toast, Action<ToastItemViewModel> dismiss)
        {
            _dismiss = dismiss;
            Title   = toast.Title;
            Message = toast.Message;
            // Any kind not listed falls back to the info glyph.
            Icon = toast.Kind switch
            {
                InAppToastKind.Success => "✓",
                InAppToastKind.Warning => "!",
                InAppToastKind.Error => "✕",
                _ => "ℹ",
            };
        }

        public string Title { get; }
        public string Message { get; }
        public string Icon { get; }

        /// <summary>
        /// Generates a bindable DismissCommand that hands this row back to the host for removal.
        /// </summary>
        [RelayCommand]
        private void Dismiss() => _dismiss(this);
    }
}
