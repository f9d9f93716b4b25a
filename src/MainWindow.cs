/*
 * Builds the whole main-window control tree in code: window size and icon, a header with the
 * connect, install, update and language controls, and a body with a profile list, an
 * active-profile card, connection statistics, a log pane and an activity graph. A single NameScope
 * is created first and passed down to every helper. Named registers each control that other code
 * must find by name. The scope is attached to the window and completed only after the last control
 * is built. BindResource ties colours to resource keys instead of fixed brushes, and click and
 * selection events go to the window's instance handlers.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Platform;

namespace JalnoRia.Windows
{
    public sealed partial class MainWindow : Window
    {
        /// <summary>
        /// Static, and takes the window as a parameter, so the tree never reaches the window's
        /// fields; other code must find named controls through the name scope built here. Each
        /// control is configured and added to its parent in a fixed order.
        /// </summary>
        private static void InitializeLayout(MainWindow window)
        {
            // One scope collects every named control so it can be attached to the window in a
            // single step at the end. Names must be unique in it, because Register rejects a
            // second element under a name already in use.
            var nameScope = new NameScope();

            window.Title = "JalnoRia corp";
            // The icon is loaded from an embedded resource through Avalonia's avares scheme. If
            // the asset path does not resolve, opening the stream throws here and the window is
            // never built.
            window.Icon = new WindowIcon(AssetLoader.Open(new Uri("avares://JalnoRia.Corp.Mac/Assets/jalnoria.ico")));
            window.Width = 1120;
            window.Height = 680;
            // The minimum size leaves room for the 320-wide profile column plus the fixed-width
            // connect button in the header. At the 980 minimum the body's star column keeps 980 −
            // 36 margin − 320 − 16 spacing = 608 units.
            window.MinWidth = 980;
            window.MinHeight = 560;
            // Bound by key rather than assigned, so the background follows whichever brush the
            // current resources provide under AppBackgroundBrush.
            BindResource(window, TemplatedControl.BackgroundProperty, "AppBackgroundBrush");

            // Row 0 sizes to the header's content and row 1 takes all remaining height for the
            // body. At the 680 default height, the body gets whatever the header leaves.
            var rootGrid = new Grid { RowDefinitions = new RowDefinitions("Auto,*") };
            window.Content = rootGrid;

            // Header
            var header = new Border { Padding = new Thickness(22, 16) };
            Grid.SetRow(header, 0);
            BindResource(header, Border.BackgroundProperty, "HeaderBackgroundBrush");
            rootGrid.Children.Add(header);

            // Three columns: the title sits in the left Auto column, the connect button in the
            // star column, and the action panel in the right Auto column. Any width that the two
            // Auto columns do not claim goes to the middle.
            var headerGrid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                ColumnSpacing = 16,
                VerticalAlignment = VerticalAlignment.Center
            };
            header.Child = headerGrid;

            var titlePanel = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            headerGrid.Children.Add(titlePanel);

            var titleText = new TextBlock { Text = "JalnoRia corp", FontSize = 23, FontWeight = FontWeight.SemiBold };
            BindResource(titleText, TextBlock.ForegroundProperty, "HeaderForegroundBrush");
            titlePanel.Children.Add(titleText);

            var connectionButton = Named(nameScope, "ConnectionButton", new Button());
            connectionButton.Classes.Add("connectAction");
            Grid.SetColumn(connectionButton, 1);
            connectionButton.Content = "Connect";
            // The fixed 520 width with centred alignment keeps the button the same size at any
            // window width. When the star column is narrower than 520, the button overflows its
            // column instead of shrinking.
            connectionButton.Width = 520;
            connectionButton.Height = 52;
            connectionButton.HorizontalAlignment = HorizontalAlignment.Center;
            BindResource(connectionButton, TemplatedControl.BackgroundProperty, "ConnectButtonBackgroundBrush");
            BindResource(connectionButton, TemplatedControl.ForegroundProperty, "ConnectButtonForegroundBrush");
            connectionButton.FontSize = 22;
            connectionButton.FontWeight = FontWeight.SemiBold;
            // Clicks go to the window's ToggleButton_Click handler. The subscription is made
            // before the button is added, so it is in place as soon as the control is shown.
            connectionButton.Click += window.ToggleButton_Click;
            headerGrid.Children.Add(connectionButton);

            var actionPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 10,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(actionPanel, 2);
            headerGrid.Children.Add(actionPanel);

            var installServiceButton = Named(nameScope, "InstallServiceButton", new Button());
            installServiceButton.Classes.Add("primaryAction");
            installServiceButton.Content = "Install Service";
            installServiceButton.MinWidth = 132;
            installServiceButton.Height = 52;
            // Unlike the other themed brushes, this is a fixed ARGB brush. It does not change when
            // the resource set changes.
            installServiceButton.Background = new ImmutableSolidColorBrush(0xFF7C3AED);
            installServiceButton.Click += window.InstallServiceButton_Click;
            actionPanel.Children.Add(installServiceButton);

            var appUpdateButton = Named(nameScope, "AppUpdateButton", new Button());
            appUpdateButton.Classes.Add("primaryAction");
            // Carries both the shared primaryAction class and its own updateAction class, so
            // styles can target all primary buttons or just this one.
            appUpdateButton.Classes.Add("updateAction");
            appUpdateButton.Content = "Update";
            appUpdateButton.MinWidth = 132;
            appUpdateButton.Height = 52;
            BindResource(appUpdateButton, TemplatedControl.BackgroundProperty, "UpdateButtonBackgroundBrush");
            appUpdateButton.Click += window.AppUpdateButton_Click;
            actionPanel.Children.Add(appUpdateButton);

            // Added to the tree without items. The window's SelectionChanged handler is attached,
            // so any later change to its items or selection reaches that handler.
            var languageSelector = Named(nameScope, "LanguageSelector", new ComboBox());
            languageSelector.Width = 72;
            languageSelector.Height = 52;
            languageSelector.VerticalAlignment = VerticalAlignment.Center;
            languageSelector.HorizontalContentAlignment = HorizontalAlignment.Center;
            languageSelector.SelectionChanged += window.LanguageSelector_SelectionChanged;
            actionPanel.Children.Add(languageSelector);

            // Body
            var bodyGrid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("320,*"),
                Margin = new Thickness(18),
                ColumnSpacing = 16
            };
            Grid.SetRow(bodyGrid, 1);
            rootGrid.Children.Add(bodyGrid);

            // Profiles card
            var profilesCard = CreateCard(14);
            bodyGrid.Children.Add(profilesCard);

            // Title on top, a list that fills the middle, and the action buttons pinned at the
            // bottom. As the window shrinks, only the list loses height.
            var profilesGrid = new Grid { RowDefinitions = new RowDefinitions("Auto,*,Auto") };
            profilesCard.Child = profilesGrid;

            var profilesTitleText = Named(nameScope, "ProfilesTitleText", new TextBlock());
            profilesTitleText.Text = "Profiles";
            profilesTitleText.FontSize = 18;
            profilesTitleText.FontWeight = FontWeight.SemiBold;
            profilesTitleText.Margin = new Thickness(0, 0, 0, 12);
            profilesGrid.Children.Add(profilesTitleText);

            var profilesList = Named(nameScope, "ProfilesList", new ListBox());
            Grid.SetRow(profilesList, 1);
            // Selection changes on the list go to ProfilesList_SelectionChanged. The list starts
            // empty, so nothing is selected when the window first opens.
            profilesList.SelectionChanged += window.ProfilesList_SelectionChanged;
            profilesGrid.Children.Add(profilesList);

            var profileActionsPanel = new StackPanel { Spacing = 8, Margin = new Thickness(0, 12, 0, 0) };
            Grid.SetRow(profileActionsPanel, 2);
            profilesGrid.Children.Add(profileActionsPanel);

            var requestProfilesButton = Named(nameScope, "RequestProfilesButton", new Button());
            requestProfilesButton.Content = "Request";
            // The Request button and the three profile buttons below all start hidden. Nothing in
            // this method makes them visible, so other code has to.
            requestProfilesButton.IsVisible = false;
            requestProfilesButton.HorizontalAlignment = HorizontalAlignment.Stretch;
            requestProfilesButton.Click += window.RequestProfiles_Click;
            profileActionsPanel.Children.Add(requestProfilesButton);

            // Add, edit and delete share one row. The Auto columns hold the two outer buttons at
            // the edges, and the star column keeps the edit button centred between them.
            var profileButtonsGrid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                ColumnSpacing = 8
            };
            profileActionsPanel.Children.Add(profileButtonsGrid);

            var addProfileButton = Named(nameScope, "AddProfileButton", new Button());
            addProfileButton.Content = "+";
            addProfileButton.Width = 40;
            addProfileButton.IsVisible = false;
            addProfileButton.FontSize = 22;
            addProfileButton.HorizontalAlignment = HorizontalAlignment.Left;
            ToolTip.SetTip(addProfileButton, "Add profile");
            addProfileButton.Click += window.AddProfile_Click;
            profileButtonsGrid.Children.Add(addProfileButton);

            var editProfileButton = Named(nameScope, "EditProfileButton", new Button());
            Grid.SetColumn(editProfileButton, 1);
            editProfileButton.Content = "✎";
            editProfileButton.Width = 40;
            editProfileButton.IsVisible = false;
            editProfileButton.FontSize = 20;
            editProfileButton.HorizontalAlignment = HorizontalAlignment.Center;
            ToolTip.SetTip(editProfileButton, "Edit profile");
            editProfileButton.Click += window.UpdateProfile_Click;
            profileButtonsGrid.Children.Add(editProfileButton);

            var deleteProfileButton = Named(nameScope, "DeleteProfileButton", new Button());
            Grid.SetColumn(deleteProfileButton, 2);
            deleteProfileButton.Content = "🗑";
            deleteProfileButton.Width = 40;
            deleteProfileButton.IsVisible = false;
            deleteProfileButton.FontSize = 17;
            deleteProfileButton.HorizontalAlignment = HorizontalAlignment.Right;
            ToolTip.SetTip(deleteProfileButton, "Delete profile");
            deleteProfileButton.Click += window.RemoveProfile_Click;
            profileButtonsGrid.Children.Add(deleteProfileButton);

            // Main area
            var mainGrid = new Grid
            {
                RowDefinitions = new RowDefinitions("Auto,Auto,*"),
                RowSpacing = 12
            };
            Grid.SetColumn(mainGrid, 1);
            bodyGrid.Children.Add(mainGrid);

            // Active profile card
            var activeProfileCard = CreateCard(12);
            mainGrid.Children.Add(activeProfileCard);

            // The star column gives the profile name all free width. The host text and the
            // validate button take only what they need on the right.
            var activeProfileGrid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"),
                ColumnSpacing = 18,
                VerticalAlignment = VerticalAlignment.Center
            };
            activeProfileCard.Child = activeProfileGrid;

            var activeProfilePanel = new StackPanel();
            activeProfileGrid.Children.Add(activeProfilePanel);

            var activeProfileText = Named(nameScope, "ActiveProfileText", new TextBlock());
            activeProfileText.Text = "No profile selected";
            activeProfileText.FontSize = 20;
            activeProfileText.FontWeight = FontWeight.SemiBold;
            activeProfilePanel.Children.Add(activeProfileText);

            var networkIdentityText = Named(nameScope, "NetworkIdentityText", new TextBlock());
            Grid.SetColumn(networkIdentityText, 1);
            // Placeholder text that stands until other code replaces it. MaxWidth 360 with
            // character ellipsis keeps long values from pushing the validate button off the card.
            networkIdentityText.Text = "LAN: -   Host: -";
            BindResource(networkIdentityText, TextBlock.ForegroundProperty, "SecondaryTextBrush");
            networkIdentityText.FontSize = 13;
            networkIdentityText.MaxWidth = 360;
            networkIdentityText.VerticalAlignment = VerticalAlignment.Center;
            networkIdentityText.TextTrimming = TextTrimming.CharacterEllipsis;
            activeProfileGrid.Children.Add(networkIdentityText);

            var validateProfileButton = Named(nameScope, "ValidateProfileButton", new Button());
            Grid.SetColumn(validateProfileButton, 2);
            validateProfileButton.Classes.Add("validateAction");
            validateProfileButton.Content = "↻";
            ToolTip.SetTip(validateProfileButton, "Validate profile");
            validateProfileButton.Width = 40;
            validateProfileButton.Height = 36;
            validateProfileButton.FontSize = 22;
            validateProfileButton.FontWeight = FontWeight.SemiBold;
            validateProfileButton.VerticalContentAlignment = VerticalAlignment.Center;
            validateProfileButton.HorizontalContentAlignment = HorizontalAlignment.Center;
            validateProfileButton.Click += window.ValidateProfile_Click;
            activeProfileGrid.Children.Add(validateProfileButton);

            // Connection card
            var connectionCard = CreateCard(18);
            Grid.SetRow(connectionCard, 1);
            mainGrid.Children.Add(connectionCard);

            // Row 0 holds the title and status, which span all three columns. Row 1 holds the
            // three statistic tiles in equal star columns, so each gets a third of the width after
            // two 12-unit gaps.
            var connectionGrid = new Grid
            {
                RowDefinitions = new RowDefinitions("Auto,Auto"),
                ColumnDefinitions = new ColumnDefinitions("*,*,*"),
                RowSpacing = 14,
                ColumnSpacing = 12
            };
            connectionCard.Child = connectionGrid;

            var connectionHeaderPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 10,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumnSpan(connectionHeaderPanel, 3);
            connectionGrid.Children.Add(connectionHeaderPanel);

            var connectionTitleText = Named(nameScope, "ConnectionTitleText", new TextBlock());
            connectionTitleText.Text = "Connection";
            connectionTitleText.FontSize = 16;
            connectionTitleText.FontWeight = FontWeight.SemiBold;
            connectionHeaderPanel.Children.Add(connectionTitleText);

            var connectionStatusText = Named(nameScope, "ConnectionStatusText", new TextBlock());
            // The initial status text. The brush comes from PrimaryTextBrush, so whatever colour
            // that key supplies applies to every status text shown here.
            connectionStatusText.Text = "Disconnected";
            BindResource(connectionStatusText, TextBlock.ForegroundProperty, "PrimaryTextBrush");
            connectionStatusText.FontSize = 14;
            connectionStatusText.FontWeight = FontWeight.SemiBold;
            connectionStatusText.VerticalAlignment = VerticalAlignment.Center;
            connectionHeaderPanel.Children.Add(connectionStatusText);

            // Each tile places itself in row 1 and the given column, so the caller only adds it.
            // The value texts start with zero-style placeholders such as 00:00:00.
            connectionGrid.Children.Add(CreateStatTile(nameScope, 0, "DurationLabelText", "Duration", "DurationText", "00:00:00", 22));
            // Passing null as the label name leaves this tile's label unregistered, so it cannot
            // be found by name, unlike the Duration and CPU / Memory labels. Its value uses a
            // smaller font, 19, because the upload and download text is longer.
            connectionGrid.Children.Add(CreateStatTile(nameScope, 1, null, "Upload / Download", "NetworkUsageText", "0 B / 0 B", 19));
            connectionGrid.Children.Add(CreateStatTile(nameScope, 2, "ResourceUsageLabelText", "CPU / Memory", "ResourceUsageText", "0.0% / 0 MB", 22));

            // Logs and activity
            var bottomGrid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("1.05*,*"),
                ColumnSpacing = 12
            };
            Grid.SetRow(bottomGrid, 2);
            mainGrid.Children.Add(bottomGrid);

            var logsCard = CreateCard(14);
            bottomGrid.Children.Add(logsCard);

            var logsGrid = new Grid { RowDefinitions = new RowDefinitions("Auto,*") };
            logsCard.Child = logsGrid;

            var logsTitleText = Named(nameScope, "LogsTitleText", new TextBlock());
            logsTitleText.Text = "Logs";
            BindResource(logsTitleText, TextBlock.ForegroundProperty, "PrimaryTextBrush");
            logsTitleText.FontSize = 16;
            logsTitleText.FontWeight = FontWeight.SemiBold;
            logsTitleText.Margin = new Thickness(0, 0, 0, 10);
            logsGrid.Children.Add(logsTitleText);

            // The scroll viewer is named so other code can reach it, for example to change its
            // scroll position. The stack panel inside grows with each entry it holds.
            var logScrollViewer = Named(nameScope, "LogScrollViewer", new ScrollViewer());
            Grid.SetRow(logScrollViewer, 1);
            BindResource(logScrollViewer, TemplatedControl.BackgroundProperty, "LogSurfaceBrush");
            logsGrid.Children.Add(logScrollViewer);

            // An empty, named panel that holds log lines. With a spacing of 2, each added child is
            // placed two units below the previous one.
            var logPanel = Named(nameScope, "LogPanel", new StackPanel());
            logPanel.Spacing = 2;
            logPanel.Margin = new Thickness(6, 4);
            logScrollViewer.Content = logPanel;

            var activityCard = CreateCard(14);
            Grid.SetColumn(activityCard, 1);
            bottomGrid.Children.Add(activityCard);

            var activityGrid = new Grid
            {
                RowDefinitions = new RowDefinitions("Auto,*"),
                RowSpacing = 10
            };
            activityCard.Child = activityGrid;

            var activityHeaderGrid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                VerticalAlignment = VerticalAlignment.Center
            };
            activityGrid.Children.Add(activityHeaderGrid);

            var networkActivityTitleText = Named(nameScope, "NetworkActivityTitleText", new TextBlock());
            networkActivityTitleText.Text = "Activity (1 min)";
            networkActivityTitleText.FontSize = 16;
            networkActivityTitleText.FontWeight = FontWeight.SemiBold;
            activityHeaderGrid.Children.Add(networkActivityTitleText);

            var ratesPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 12,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(ratesPanel, 1);
            activityHeaderGrid.Children.Add(ratesPanel);

            // Upload and download indicators use their own brush keys, UploadBrush and
            // DownloadBrush. The graph below binds the same keys, so the arrows and graph lines
            // share colours.
            ratesPanel.Children.Add(CreateRateIndicator(nameScope, "↑", "UploadRateText", "UploadBrush"));
            ratesPanel.Children.Add(CreateRateIndicator(nameScope, "↓", "DownloadRateText", "DownloadBrush"));

            // ClipToBounds together with the corner radius keeps graph drawing inside the rounded
            // border instead of spilling over its corners.
            var graphBorder = new Border
            {
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                ClipToBounds = true
            };
            Grid.SetRow(graphBorder, 1);
            BindResource(graphBorder, Border.BackgroundProperty, "LogSurfaceBrush");
            BindResource(graphBorder, Border.BorderBrushProperty, "GraphBorderBrush");
            activityGrid.Children.Add(graphBorder);

            // A custom control whose grid, series and empty-state brushes are all bound to
            // resource keys, so its colours follow the resource set. The keys GraphBorderBrush and
            // LogSurfaceBrush are shared with its surrounding border.
            var networkActivityGraph = Named(nameScope, "NetworkActivityGraph", new NetworkActivityGraph());
            networkActivityGraph.ClipToBounds = true;
            BindResource(networkActivityGraph, NetworkActivityGraph.BackgroundProperty, "LogSurfaceBrush");
            BindResource(networkActivityGraph, NetworkActivityGraph.GridBrushProperty, "GraphBorderBrush");
            BindResource(networkActivityGraph, NetworkActivityGraph.UploadBrushProperty, "UploadBrush");
            BindResource(networkActivityGraph, NetworkActivityGraph.DownloadBrushProperty, "DownloadBrush");
            BindResource(networkActivityGraph, NetworkActivityGraph.EmptyStateBrushProperty, "MutedTextBrush");
            graphBorder.Child = networkActivityGraph;

            // The scope is attached only after every control has been registered. Lookups through
            // the window therefore see the complete set of names.
            NameScope.SetNameScope(window, nameScope);
            // Marks the scope as finished. Any named control added later would have to be
            // registered before this call.
            nameScope.Complete();
        }

        /// <summary>
        /// Shared frame for every card. Only the inner padding varies per call, for example 14 for
        /// the profile and log cards and 18 for the connection card. Background and border come
        /// from resource keys.
        /// </summary>
        private static Border CreateCard(double padding)
        {
            var card = new Border
            {
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(padding)
            };
            BindResource(card, Border.BackgroundProperty, "CardBackgroundBrush");
            BindResource(card, Border.BorderBrushProperty, "BorderBrush");
            return card;
        }

        /// <summary>
        /// Builds one statistic tile for row 1 of the connection grid at the given column. The
        /// value text is always named and registered, while the label is registered only when
        /// labelName is not null.
        /// </summary>
        private static Border CreateStatTile(INameScope nameScope, int column, string? labelName, string labelText, string valueName, string valueText, double valueFontSize)
        {
            var tile = new Border
            {
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(14)
            };
            Grid.SetRow(tile, 1);
            Grid.SetColumn(tile, column);
            BindResource(tile, Border.BackgroundProperty, "SoftSurfaceBrush");
            BindResource(tile, Border.BorderBrushProperty, "GraphBorderBrush");

            var panel = new StackPanel();
            tile.Child = panel;

            // Both branches produce a TextBlock, so the rest of the method treats the label the
            // same way whether or not it has a name.
            var label = labelName != null ? Named(nameScope, labelName, new TextBlock()) : new TextBlock();
            label.Text = labelText;
            BindResource(label, TextBlock.ForegroundProperty, "MutedTextBrush");
            label.FontSize = 12;
            panel.Children.Add(label);

            var value = Named(nameScope, valueName, new TextBlock());
            value.Text = valueText;
            value.FontSize = valueFontSize;
            value.FontWeight = FontWeight.SemiBold;
            value.Margin = new Thickness(0, 5, 0, 0);
            // Ellipsis trimming keeps a long value on a single line inside the one-third-width
            // tile.
            value.TextTrimming = TextTrimming.CharacterEllipsis;
            panel.Children.Add(value);

            return tile;
        }

        /// <summary>
        /// Returns an arrow and a named rate text side by side. Both take their foreground from the
        /// same brush key, so one key colours the whole indicator.
        /// </summary>
        private static StackPanel CreateRateIndicator(INameScope nameScope, string arrow, string rateName, string brushKey)
        {
            var panel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                VerticalAlignment = VerticalAlignment.Center
            };

            var arrowText = new TextBlock
            {
                Text = arrow,
                FontSize = 18,
                FontWeight = FontWeight.SemiBold,
                VerticalAlignment = VerticalAlignment.Center
            };
            BindResource(arrowText, TextBlock.ForegroundProperty, brushKey);
            panel.Children.Add(arrowText);

            var rateText = Named(nameScope, rateName, new TextBlock());
            rateText.Text = "0 B/s";
            BindResource(rateText, TextBlock.ForegroundProperty, brushKey);
            rateText.FontSize = 12;
            rateText.FontWeight = FontWeight.SemiBold;
            // MaxWidth 72 caps the rate text, so a long rate string is cut with an ellipsis
            // instead of widening the activity header.
            rateText.MaxWidth = 72;
            rateText.TextTrimming = TextTrimming.CharacterEllipsis;
            rateText.VerticalAlignment = VerticalAlignment.Center;
            panel.Children.Add(rateText);

            return panel;
        }

        /// <summary>
        /// Sets the control's Name and registers it in the given scope under that same name, then
        /// returns the control so calls can be chained. Register rejects a duplicate name, so every
        /// name passed in must be unique.
        /// </summary>
        private static T Named<T>(INameScope nameScope, string name, T element) where T : StyledElement
        {
            element.Name = name;
            nameScope.Register(name, element);
            return element;
        }

        private static void BindResource(StyledElement element, AvaloniaProperty property, string key)
        {
            // Binds the property to the resource's observable instead of reading the value once.
            // The value follows the key as resources change, including once the element joins a
            // tree that provides the key, so binding before the element is parented still works.
            element.Bind(property, element.GetResourceObservable(key));
        }
    }
}
