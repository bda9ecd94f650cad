/*
 * Shows a purchase dialog that offers ballot packages and subscription plans, and reports the
 * user's choice through one of two events before the window closes. The main constructor copies
 * both inputs into lists and decides which columns are visible. It changes the title for the
 * subscriptions-only and single-column cases and then makes the window its own DataContext.
 * Handlers must be attached to the events before the user clicks, because the window closes right
 * after raising them.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using ZENVEVAN.Core.DTO.Subscriptions;
using ZENVEVAN.Core.Interfaces;
using ZENVEVAN.Core.Options;

namespace ZenveVan.Mac.Views;

public partial class BallotPurchaseWindow : Window
{
    /// <summary>
    /// Raised with the package stored in the clicked button's Tag, just before the window closes.
    /// Closing through Close_Click raises neither event.
    /// </summary>
    public event Action<BallotPackage>? BallotPackageSelected;

    public event Action<SubscriptionPlanDto>? SubscriptionPlanSelected;

    /// <summary>
    /// True only when there is at least one package and subscriptionsOnly is false. It is set once,
    /// in the constructor.
    /// </summary>
    public bool ShowBallotColumn { get; private set; }

    public bool ShowSubscriptionColumn { get; private set; }

    /// <summary>
    /// The XAML compiler requires a public parameterless constructor; the app uses the one below.
    /// </summary>
    public BallotPurchaseWindow()
    {
        InitializeComponent();
    }

    public BallotPurchaseWindow(
        IEnumerable<BallotPackage> ballotPackages,
        IEnumerable<SubscriptionPlanDto> subscriptionPlans,
        LegalUrlsOptions legalOptions,
        bool subscriptionsOnly = false)
    {
        InitializeComponent();
        ConfigureLegalFooter(legalOptions);

        // Each sequence is enumerated once here, so Count and ItemsSource work on the same items.
        var packages = ballotPackages.ToList();
        var subscriptions = subscriptionPlans.ToList();

        // For example, three packages with subscriptionsOnly true gives false, which hides the
        // package column.
        ShowBallotColumn = packages.Count > 0 && !subscriptionsOnly;
        ShowSubscriptionColumn = subscriptions.Count > 0;

        var packageList = this.FindControl<ItemsControl>("BallotPackageList");
        if (packageList is not null)
        {
            packageList.ItemsSource = packages;
        }

        var subscriptionList = this.FindControl<ItemsControl>("SubscriptionPlanList");
        if (subscriptionList is not null)
        {
            subscriptionList.ItemsSource = subscriptions;
        }

        // subscriptionsOnly is checked first. When both columns are shown, none of these branches
        // runs and the title is left unchanged.
        if (subscriptionsOnly)
        {
            Title = "Подписки";
            var title = this.FindControl<TextBlock>("TitleText");
            if (title is not null)
            {
                title.Text = "Выберите подписку";
            }

            var subtitle = this.FindControl<TextBlock>("SubtitleText");
            if (subtitle is not null)
            {
                subtitle.Text = "После выбора тарифа откроется страница оплаты.";
            }
        }
        else if (!ShowBallotColumn && ShowSubscriptionColumn)
        {
            Title = "Подписки";
        }
        else if (ShowBallotColumn && !ShowSubscriptionColumn)
        {
            Title = "Покупка баллов";
        }

        // Set after the Show properties, so bindings to this window read their final values.
        DataContext = this;
    }

    /// <summary>
    /// Adds one fixed sentence for each URL that is not blank and joins them with spaces. With
    /// neither URL set, the footer text is empty. The URLs are only checked and are never shown in
    /// the text.
    /// </summary>
    private void ConfigureLegalFooter(LegalUrlsOptions legalOptions)
    {
        var footer = this.FindControl<TextBlock>("LegalFooter");
        if (footer is null)
        {
            return;
        }

        var parts = new List<string>();
        if (!string.IsNullOrWhiteSpace(legalOptions.OfferUrl))
        {
            parts.Add("Оплачивая, вы принимаете публичную оферту.");
        }

        if (!string.IsNullOrWhiteSpace(legalOptions.PrivacyUrl))
        {
            parts.Add("Обработка данных — по политике конфиденциальности.");
        }

        footer.Text = string.Join(" ", parts);
    }

    private void SelectBallotPackage_Click(object? sender, RoutedEventArgs e)
    {
        // A click from a control whose Tag is not a package is ignored and leaves the window open.
        if (sender is not Button button || button.Tag is not BallotPackage package)
        {
            return;
        }

        BallotPackageSelected?.Invoke(package);
        Close();
    }

    private void SelectSubscriptionPlan_Click(object? sender, RoutedEventArgs e)
    {
        if (sender is not Button button || button.Tag is not SubscriptionPlanDto plan)
        {
            return;
        }

        SubscriptionPlanSelected?.Invoke(plan);
        Close();
    }

    private void Close_Click(object? sender, RoutedEventArgs e)
    {
        Close();
    }
}
