/*
 * Main window that shows in-app toasts and, after it opens, starts session notifications.
 * AttachNotifications must be called before the window opens, or the handler that starts them
 * never runs.
 */
using System;
using System.Threading;
using ZenveVan.Mac.ViewModels;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using ZENVEVAN.Core.Interfaces;
using ZENVEVAN.Infrastructure.Services;

namespace ZenveVan.Mac.Views;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
    }

    public void AttachNotifications(
        IInAppToastService toastService,
        ClientSessionNotifications sessionNotifications)
    {
        InAppToastHost.Attach(toastService);
        // StartAsync waits for the Opened event; passing CancellationToken.None means nothing here
        // can cancel it, and the try block swallows its failures.
        Opened += async (_, _) =>
        {
            try
            {
                await sessionNotifications.StartAsync(CancellationToken.None);
            }
            catch
            {
                // Session notifications are optional (network / HTTP errors must not crash the app)
            }
        };
    }
}
