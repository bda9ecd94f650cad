/*
 * Builds the whole generation screen in code as a three-column grid: a scrolling form of input
 * cards on the left, a generated-text preview in the middle and a fixed-width tips column on the
 * right. Every control gets its data and commands through string binding paths resolved against
 * the data context the view inherits, so the view holds no state of its own. Dotted paths such as
 * "Files.Files" or "Ballot.ShowPurchaseWindowCommand" reach into nested objects of that data
 * context. The static helpers at the end create the styled building blocks that every card method
 * reuses. The only code-behind logic is the file-list double-tap handler, which runs a command on
 * the data context.
 */
using System;
using System.ComponentModel;
using ZenveVan.Mac.ViewModels;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;

namespace ZenveVan.Mac.Views;

public partial class GenerationView : UserControl
{
    /// <summary>
    /// Calls the hand-written InitializeComponent below, which builds the visual tree directly
    /// instead of loading markup.
    /// </summary>
    public GenerationView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// The column string gives content columns 0, 2 and 4, separated by 12-pixel gaps in columns 1
    /// and 3. After the fixed 12 + 12 + 280 = 304 pixels, the two star columns share the rest as
    /// 1.05 to 0.95. At a width of 1000 that leaves 696, so the form gets about 365 and the preview
    /// about 331. Every name is registered in the local scope before the scope is attached and
    /// marked complete, and that order must be kept.
    /// </summary>
    private void InitializeComponent()
    {
        var nameScope = new NameScope();
        Name = "RootView";
        nameScope.Register("RootView", this);

        var form = SpacedStack(12,
            BuildStudentCard(),
            BuildTeacherSearchCard(),
            BuildTeacherManualCard(),
            BuildWorkParametersCard(),
            BuildMaterialsCard(nameScope),
            BuildExportCard(),
            BuildGenerationCard(),
            BuildBillingCard());

        var formScroll = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Padding = new Thickness(0, 0, 4, 0),
            Content = form
        };
        Grid.SetColumn(formScroll, 0);

        var previewCard = BuildPreviewCard();
        Grid.SetColumn(previewCard, 2);

        var tipsCard = BuildTipsCard();
        Grid.SetColumn(tipsCard, 4);

        var root = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("1.05*,12,0.95*,12,280"),
            MinWidth = 800
        };
        root.Children.Add(formScroll);
        root.Children.Add(previewCard);
        root.Children.Add(tipsCard);
        Content = root;

        NameScope.SetNameScope(this, nameScope);
        nameScope.Complete();
    }

    /// <summary>
    /// Puts group and direction side by side in columns 0 and 2 of a "*,12,*" grid, so the two
    /// halves stay equal with a 12-pixel gutter. The custom university block is always built, and
    /// its visibility follows IsOtherUniversity.
    /// </summary>
    private static Border BuildStudentCard()
    {
        var group = Input("StudentGroup");
        group.Margin = new Thickness(0, 0, 0, 10);
        var groupColumn = Stack(FieldLabel("Группа"), group);
        Grid.SetColumn(groupColumn, 0);

        var direction = Input("StudentDirection");
        direction.Margin = new Thickness(0, 0, 0, 10);
        var directionColumn = Stack(FieldLabel("Направление"), direction);
        Grid.SetColumn(directionColumn, 2);

        var groupRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,12,*") };
        groupRow.Children.Add(groupColumn);
        groupRow.Children.Add(directionColumn);

        var universityLabel = FieldLabel("ВУЗ");
        universityLabel.Margin = new Thickness(0, 12, 0, 0);

        var universityHint = new TextBlock { Classes = { "hint" }, Margin = new Thickness(0, 6, 0, 0) };
        universityHint.Bind(TextBlock.TextProperty, new Binding("OtherUniversityHint"));

        var customUniversity = SpacedStack(0,
            FieldLabel("Полное название ВУЗа"),
            Input("CustomUniversityName"),
            FieldLabel("Факультет / институт / кафедра"),
            Input("CustomFacultyName"),
            FieldLabel("Город"),
            Input("CustomCity"));
        customUniversity.Margin = new Thickness(0, 12, 0, 0);
        // IsOtherUniversity also drives the manual teacher card, so choosing the "other" option
        // reveals both sets of fields together.
        customUniversity.Bind(Visual.IsVisibleProperty, new Binding("IsOtherUniversity"));

        return Card(SpacedStack(0,
            SectionTitle("Данные студента"),
            FieldLabel("ФИО студента"),
            Input("StudentFullName"),
            groupRow,
            universityLabel,
            Select("UniversityOptions", "SelectedUniversity"),
            universityHint,
            customUniversity));
    }

    /// <summary>
    /// The search text and the teacher list are bound separately, and the view does no filtering
    /// itself. The combo box shows each teacher's FullName.
    /// </summary>
    private static Border BuildTeacherSearchCard()
    {
        var search = Input("TeacherSearch");
        search.Watermark = "Поиск…";

        return Card(SpacedStack(0,
            SectionTitle("Преподаватель"),
            FieldLabel("ФИО (подсказки при вводе)"),
            search,
            Select("FilteredTeachers", "SelectedTeacher", "FullName")));
    }

    /// <summary>
    /// This card is hidden unless IsOtherUniversity is true, while the search card above is always
    /// visible. In the "other" case both teacher cards are shown.
    /// </summary>
    private static Border BuildTeacherManualCard()
    {
        var card = Card(SpacedStack(0,
            SectionTitle("Преподаватель"),
            FieldLabel("ФИО преподавателя"),
            Input("ManualTeacherName"),
            FieldLabel("Должность преподавателя"),
            Input("ManualTeacherPosition")));
        card.Bind(Visual.IsVisibleProperty, new Binding("IsOtherUniversity"));
        return card;
    }

    /// <summary>
    /// Only the AI model list gets a display member path. Work types are shown through the combo
    /// box's default item rendering.
    /// </summary>
    private static Border BuildWorkParametersCard()
    {
        return Card(SpacedStack(0,
            SectionTitle("Параметры работы"),
            FieldLabel("Модель ИИ"),
            Select("AiModels", "SelectedAiModel", "DisplayName"),
            FieldLabel("Тип работы"),
            Select("WorkTypes", "SelectedWorkType"),
            FieldLabel("Дисциплина"),
            Input("Discipline"),
            FieldLabel("Тема"),
            Input("Theme")));
    }

    /// <summary>
    /// Unlike the other card builders, this one is an instance method because it attaches the
    /// instance handler FileList_DoubleTapped. It also registers FileList and FileDropZone in the
    /// scope that InitializeComponent completes later.
    /// </summary>
    private Border BuildMaterialsCard(NameScope nameScope)
    {
        // A fixed 100-pixel height with AcceptsReturn and wrapping turns the standard input into a
        // multi-line box that does not grow with its content.
        var requirements = Input("RequestText");
        requirements.Height = 100;
        requirements.AcceptsReturn = true;
        requirements.TextWrapping = TextWrapping.Wrap;

        var attachButton = CommandButton("Прикрепить файлы", "btn-secondary", "Files.AddFilesCommand");
        attachButton.HorizontalAlignment = HorizontalAlignment.Left;
        attachButton.MinWidth = 160;

        var totalSize = new TextBlock { Classes = { "hint" }, VerticalAlignment = VerticalAlignment.Center };
        totalSize.Bind(TextBlock.TextProperty, new Binding("Files.SizeLimitStatus"));

        var fileCount = new TextBlock { Classes = { "hint" }, VerticalAlignment = VerticalAlignment.Center };
        // StringFormat wraps the bound count, so a FileCount of 3 displays as "Файлов: 3".
        fileCount.Bind(TextBlock.TextProperty, new Binding("Files.FileCount") { StringFormat = "Файлов: {0}" });

        var summary = SpacedStack(12, totalSize, fileCount);
        summary.Orientation = Orientation.Horizontal;
        summary.Margin = new Thickness(0, 8, 0, 0);

        // Maximum is 100, so SizeLimitPercent is read as a percentage; values above 100 show as a
        // full bar.
        var sizeUsage = new ProgressBar { Classes = { "subtle" }, Maximum = 100, Margin = new Thickness(0, 6, 0, 0) };
        sizeUsage.Bind(RangeBase.ValueProperty, new Binding("Files.SizeLimitPercent"));

        var sizeWarning = new TextBlock { Text = "Приближаетесь к лимиту размера файлов.", Classes = { "hint" } };
        SetDynamicForeground(sizeWarning, "WarningForegroundBrush");
        sizeWarning.Bind(Visual.IsVisibleProperty, new Binding("Files.IsNearSizeLimit"));

        var fileList = new ListBox { Name = "FileList", Classes = { "styled" }, Margin = new Thickness(0, 10, 0, 0) };
        nameScope.Register("FileList", fileList);
        fileList.Bind(ItemsControl.ItemsSourceProperty, new Binding("Files.Files"));
        fileList.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("Files.SelectedFile"));
        // Listening on both Direct and Bubble lets a double-tap raised on an item container inside
        // the list reach this handler as well.
        fileList.AddHandler(InputElement.DoubleTappedEvent, FileList_DoubleTapped, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        // Both template arguments are discarded, so the control built by BuildFileListItem can
        // reach its file item only through its inherited data context.
        fileList.ItemTemplate = new FuncDataTemplate<object>((_, _) => BuildFileListItem());

        var card = Card(SpacedStack(0,
            SectionTitle("Запрос и материалы"),
            FieldLabel("Дополнительные пожелания"),
            requirements,
            attachButton,
            summary,
            sizeUsage,
            sizeWarning,
            fileList));
        // Naming and registering the card lets it be found as FileDropZone in the view's name
        // scope.
        card.Name = "FileDropZone";
        nameScope.Register("FileDropZone", card);
        return card;
    }

    /// <summary>
    /// Reuses the same "*,12,*" two-column pattern as the student card, for the export format and
    /// template pickers.
    /// </summary>
    private static Border BuildExportCard()
    {
        var formatColumn = Stack(FieldLabel("Формат"), Select("ExportFormats", "ExportFormat"));
        Grid.SetColumn(formatColumn, 0);

        var templateColumn = Stack(FieldLabel("Шаблон"), Select("TemplateNames", "SelectedTemplate"));
        Grid.SetColumn(templateColumn, 2);

        var exportRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,12,*") };
        exportRow.Children.Add(formatColumn);
        exportRow.Children.Add(templateColumn);

        return Card(SpacedStack(0, SectionTitle("Экспорт"), exportRow));
    }

    /// <summary>
    /// Groups the main generate button, a cancel/retry row, a progress bar, a status line and a
    /// balance warning, each bound to its own path.
    /// </summary>
    private static Border BuildGenerationCard()
    {
        var cancelButton = CommandButton("Отмена", "btn-secondary", "CancelCommand");
        cancelButton.MinHeight = 42;
        Grid.SetColumn(cancelButton, 0);

        var retryButton = CommandButton("Повторить", "btn-secondary", "RegenerateCommand");
        retryButton.MinHeight = 42;
        Grid.SetColumn(retryButton, 2);

        var actions = new Grid { ColumnDefinitions = new ColumnDefinitions("*,10,*"), Margin = new Thickness(0, 10, 0, 0) };
        actions.Children.Add(cancelButton);
        actions.Children.Add(retryButton);

        var progress = new ProgressBar { Classes = { "generation" }, Margin = new Thickness(0, 14, 0, 0), Maximum = 100 };
        progress.Bind(RangeBase.ValueProperty, new Binding("Progress"));
        // With Maximum set to 100, Progress is read as a percentage, and the bar is shown only
        // while IsGenerating is true.
        progress.Bind(Visual.IsVisibleProperty, new Binding("IsGenerating"));

        var status = new TextBlock { Margin = new Thickness(0, 10, 0, 0), Classes = { "hint" } };
        SetDynamicForeground(status, "TextBodyBrush");
        status.Bind(TextBlock.TextProperty, new Binding("Status"));

        var notEnoughPoints = new TextBlock
        {
            Text = "Недостаточно баллов для генерации",
            Classes = { "hint" },
            Margin = new Thickness(0, 8, 0, 0)
        };
        SetDynamicForeground(notEnoughPoints, "ErrorBrush");
        // The leading "!" negates the bound value, so the warning shows whenever
        // IsCostWithinBalance is false.
        notEnoughPoints.Bind(Visual.IsVisibleProperty, new Binding("!IsCostWithinBalance"));

        var card = Card(SpacedStack(0,
            SectionTitle("Генерация"),
            CommandButton("Сгенерировать работу", "btn-hero", "GenerateCommand"),
            actions,
            progress,
            status,
            notEnoughPoints));
        // A local Margin outranks any margin set by the "card" style class, so this removes
        // whatever spacing that class would add.
        card.Margin = new Thickness(0);
        return card;
    }

    /// <summary>
    /// Holds a short description and one button whose command path goes through the nested Ballot
    /// object.
    /// </summary>
    private static Border BuildBillingCard()
    {
        var title = SectionTitle("Баллы и подписка");
        title.Margin = new Thickness(0, 0, 0, 8);

        var description = new TextBlock
        {
            Classes = { "hint" },
            Text = "Разовые пакеты баллов или подписка Student с доступом к ассистенту.",
            TextWrapping = TextWrapping.Wrap
        };

        var buyButton = CommandButton("Купить баллы или подписку", "btn-secondary", "Ballot.ShowPurchaseWindowCommand");
        buyButton.HorizontalAlignment = HorizontalAlignment.Left;
        buyButton.MinWidth = 240;

        var card = Card(SpacedStack(8, title, description, buyButton));
        card.Margin = new Thickness(0);
        return card;
    }

    /// <summary>
    /// The rows Auto, * and Auto let the header and footer keep their natural height while the
    /// read-only preview fills all remaining vertical space.
    /// </summary>
    private static Border BuildPreviewCard()
    {
        var title = SectionTitle("Предпросмотр");
        title.Margin = new Thickness(0);
        title.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(title, 0);

        var docxButton = CommandButton("DOCX", "btn-secondary", "OpenDocxCommand");
        docxButton.MinWidth = 88;
        docxButton.MinHeight = 36;
        docxButton.Margin = new Thickness(0);

        var zipButton = CommandButton("ZIP", "btn-secondary", "ExportZipCommand");
        zipButton.MinWidth = 72;
        zipButton.MinHeight = 36;
        zipButton.Margin = new Thickness(0);

        var exportButtons = SpacedStack(8, docxButton, zipButton);
        exportButtons.Orientation = Orientation.Horizontal;
        Grid.SetColumn(exportButtons, 1);

        // The header's "*,Auto" columns push the DOCX and ZIP buttons to the right edge and let
        // the title take the rest.
        var header = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Margin = new Thickness(0, 0, 0, 12) };
        header.Children.Add(title);
        header.Children.Add(exportButtons);
        Grid.SetRow(header, 0);

        var preview = new TextBox
        {
            Classes = { "preview" },
            IsReadOnly = true,
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            Watermark = "Здесь появится текст сгенерированной работы…"
        };
        preview.Bind(TextBox.TextProperty, new Binding("GeneratedText"));
        Grid.SetRow(preview, 1);

        var saveButton = CommandButton("Сохранить работу", "btn-primary", "SaveCommand");
        saveButton.MinHeight = 44;
        saveButton.Margin = new Thickness(0);

        var previewDocxButton = CommandButton("Предпросмотр DOCX", "btn-secondary", "PreviewDocxCommand");
        previewDocxButton.MinHeight = 40;
        previewDocxButton.Margin = new Thickness(0);

        var footer = SpacedStack(8, saveButton, previewDocxButton);
        footer.Margin = new Thickness(0, 12, 0, 0);
        Grid.SetRow(footer, 2);

        var layout = new Grid { RowDefinitions = new RowDefinitions("Auto,*,Auto") };
        layout.Children.Add(header);
        layout.Children.Add(preview);
        layout.Children.Add(footer);

        var card = Card(layout);
        card.Padding = new Thickness(18);
        return card;
    }

    private static Border BuildTipsCard()
    {
        // Only the last tip has its margin cleared, so the spacing between tips stays while no
        // extra gap is left under the final one.
        var lastTip = TipCard("Проверьте оценку стоимости", "Баллы списываются после успешной генерации.");
        lastTip.Margin = new Thickness(0);

        var card = Card(SpacedStack(0,
            SectionTitle("Подсказки"),
            TipCard("Заполните тему и дисциплину", "Чем точнее формулировка, тем лучше структура работы."),
            TipCard("Прикрепите материалы", "Методички, примеры и список источников улучшают результат."),
            lastTip));
        card.Padding = new Thickness(16);
        return card;
    }

    /// <summary>
    /// Builds a small bordered block from a semibold heading and a hint line, placed 4 pixels
    /// apart.
    /// </summary>
    private static Border TipCard(string title, string text)
    {
        var heading = new TextBlock { Text = title, FontWeight = FontWeight.SemiBold, FontSize = 13 };
        SetDynamicForeground(heading, "TextPrimaryBrush");
        var body = new TextBlock { Text = text, Classes = { "hint" } };
        return new Border { Classes = { "tip-card" }, Child = SpacedStack(4, heading, body) };
    }

    /// <summary>
    /// Wraps any control in a Border with the "card" class, so all of the card's look comes from
    /// styles.
    /// </summary>
    private static Border Card(Control child)
    {
        return new Border { Classes = { "card" }, Child = child };
    }

    private static StackPanel Stack(params Control[] children)
    {
        var panel = new StackPanel();
        panel.Children.AddRange(children);
        return panel;
    }

    /// <summary>
    /// A spacing of 0, used by most cards, stacks children directly against each other and leaves
    /// any gaps to their own margins.
    /// </summary>
    private static StackPanel SpacedStack(double spacing, params Control[] children)
    {
        var panel = Stack(children);
        panel.Spacing = spacing;
        return panel;
    }

    private static TextBlock SectionTitle(string text)
    {
        return new TextBlock { Text = text, Classes = { "section-title" } };
    }

    private static TextBlock FieldLabel(string text)
    {
        return new TextBlock { Text = text, Classes = { "field-label" } };
    }

    /// <summary>
    /// TextBox.Text binds two-way by default in Avalonia, so typing writes straight back to the
    /// bound path.
    /// </summary>
    private static TextBox Input(string textPath)
    {
        var textBox = new TextBox { Classes = { "input" } };
        textBox.Bind(TextBox.TextProperty, new Binding(textPath));
        return textBox;
    }

    /// <summary>
    /// ItemsSource and SelectedItem are bound to separate paths. When displayMemberPath is null, no
    /// DisplayMemberBinding is set and items use default rendering.
    /// </summary>
    private static ComboBox Select(string itemsPath, string selectedPath, string? displayMemberPath = null)
    {
        var comboBox = new ComboBox { Classes = { "input" } };
        comboBox.Bind(ItemsControl.ItemsSourceProperty, new Binding(itemsPath));
        comboBox.Bind(SelectingItemsControl.SelectedItemProperty, new Binding(selectedPath));
        if (displayMemberPath is not null)
        {
            comboBox.DisplayMemberBinding = new Binding(displayMemberPath);
        }
        return comboBox;
    }

    /// <summary>
    /// The binding path may be dotted, so "Files.AddFilesCommand" resolves Files first and then its
    /// command. The button's enabled state follows the command's CanExecute.
    /// </summary>
    private static Button CommandButton(string content, string styleClass, string commandPath)
    {
        var button = new Button { Content = content, Classes = { styleClass } };
        button.Bind(Button.CommandProperty, new Binding(commandPath));
        return button;
    }

    /// <summary>
    /// Binds through a dynamic resource, so the brush is looked up by key at runtime and changes
    /// whenever the resource changes, for example on a theme switch.
    /// </summary>
    private static void SetDynamicForeground(TextBlock textBlock, string resourceKey)
    {
        textBlock.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension(resourceKey));
    }

    /// <summary>
    /// Opening a file needs both a GenerationViewModel data context and a selected file. If either
    /// is missing, the double-tap does nothing, and the command is run with a null parameter.
    /// </summary>
    private void FileList_DoubleTapped(object? sender, TappedEventArgs e)
    {
        if (DataContext is GenerationViewModel viewModel && viewModel.Files.SelectedFile is not null)
        {
            viewModel.Files.OpenSelectedFileCommand.Execute(null);
        }
    }
}
