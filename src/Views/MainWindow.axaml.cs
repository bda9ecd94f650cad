using System;
using System.Threading;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using ZENVEVAN.Core.Interfaces;
using ZENVEVAN.Infrastructure.Services;

namespace ZenveVan.Mac.Views
{
    public partial class MainWindow : Window
    {
        internal Avalonia.Controls.Border Sidebar;
        internal InAppToastHost InAppToastHost;

        public MainWindow()
        {
            InitializeComponent();
        }

        public void AttachNotifications(
            IInAppToastService toastService,
            ClientSessionNotifications sessionNotifications)
        {
            // InAppToastHost is null until InitializeComponent has found it, so this must run
            // after construction.
            InAppToastHost.Attach(toastService);
            // Starting inside Opened means notifications begin only once the window is shown.
            // Opened fires once per Show, so reopening the window would call StartAsync again.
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

        [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
        public void InitializeComponent(bool loadXaml = true)
        {
            if (loadXaml)
            {
                AvaloniaXamlLoader.Load(this);
            }

            var nameScope = this.FindNameScope();
            Sidebar = nameScope?.Find<Avalonia.Controls.Border>(nameof(Sidebar));
            InAppToastHost = nameScope?.Find<InAppToastHost>(nameof(InAppToastHost));
        }
    }
}
