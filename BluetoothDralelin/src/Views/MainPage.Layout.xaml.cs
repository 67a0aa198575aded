/*
 * Builds the main page's whole view tree in code and binds it to a new MainPageViewModel.
 * InitializeComponent stacks the sections in one vertical StackLayout: the top bar, the location,
 * speech and registration cards, the site list, the no-reader and Bluetooth notices, the NFC scan
 * row and a help button. Most sections show or hide through IsVisible bindings to view model
 * properties named as strings, so several can be visible at once and a misspelt name is not caught
 * by the compiler. Static helpers build the repeated card, icon-and-label and NFC image pieces.
 */
using Bluetooth.Dralelin.Resources;
using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.EventArgs;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration;
using static Xamarin.Forms.PlatformConfiguration.iOSSpecific.Page;

namespace Bluetooth.Dralelin.Views
{
    public partial class MainPage : ContentPage
    {
        /// <summary>
        /// Each control field is assigned once inside InitializeComponent and stays null until that
        /// method has run.
        /// </summary>
        private Image mMicrophoneImage;
        private StackLayout mMicrophoneStackLayout;
        private ImageButton mCredentialImageButton;
        private StackLayout mTopBarStackLayout;
        private ImageButton mLocationDisabledImageButton;
        private Label mLocationDisabledLabel;
        private Button mOpenLocationSettingButton;
        private Label mSpeechLabel;
        private StackLayout mSpeechStackLayout;
        private Label mRegistrationCodeLabel;
        private ImageButton mRegistrationCodeImageButton;
        private StackLayout mPendingRegistrationCodeStackLayout;
        private ListView mSiteListView;
        private ContentView mSitesContentView;
        private Label mNoReaderInfoLabel;
        private Label mNoReaderMoreInfoLabel;
        private StackLayout mNoReaderInfo;
        private ImageButton mNoReaderInfoImageButton;
        private Label mBluetoothUnavailableLabel;
        private Label mScanningLabel;
        private Image mNFCNotAvailableImage;
        private Label mNFCNotAvailableLabel;
        private Label mScanButtonLabel;
        private TapGestureRecognizer mScanButtonTapGestureRecognizer;
        /// <summary>
        /// A StackLayout rather than a Button; taps reach it only through
        /// mScanButtonTapGestureRecognizer.
        /// </summary>
        private StackLayout mScanButton;
        private ImageButton mScanButtonHelp;
        private StackLayout mScanContentView;
        private ImageButton mNoScanButtonHelp;

        /// <summary>
        /// Call once per page: handlers are subscribed with +=, so a second call would subscribe
        /// each again. Sections appear top to bottom in the order they are added to pageLayout, and
        /// Content is assigned after the last one.
        /// </summary>
        private void InitializeComponent()
        {
            var accentColor = Color.FromRgb(42, 128, 199);
            var regularLabelStyle = (Style)Application.Current.Resources["RegularLabelStyle"];
            var pageLayout = new StackLayout();

            On<iOS>().SetUseSafeArea(true);
            Appearing += ContentPage_Appearing;
            Disappearing += ContentPage_Disappearing;

            NavigationPage.SetHasNavigationBar(this, false);
            BindingContext = new ViewModels.MainPageViewModel();

            // Top bar: logo, microphone state and credential button
            var logoImage = new Image
            {
                Margin = new Thickness(0, 8, 0, 0),
                HeightRequest = 30,
                Source = "dralelin_full.png",
                VerticalOptions = LayoutOptions.Center
            };
            var logoContainer = new StackLayout
            {
                BackgroundColor = Color.Transparent,
                HorizontalOptions = LayoutOptions.StartAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                Children =
                {
                    new StackLayout
                    {
                        HorizontalOptions = LayoutOptions.StartAndExpand,
                        Orientation = StackOrientation.Horizontal,
                        VerticalOptions = LayoutOptions.Center,
                        Children = { new ContentView { VerticalOptions = LayoutOptions.FillAndExpand, Content = logoImage } }
                    }
                }
            };
            Grid.SetColumn(logoContainer, 1);

            mMicrophoneImage = new Image
            {
                Margin = new Thickness(0, 16, 0, 0),
                Aspect = Aspect.AspectFill,
                BackgroundColor = Color.Transparent,
                HeightRequest = 20,
                HorizontalOptions = LayoutOptions.End
            };
            mMicrophoneImage.SetBinding(Image.SourceProperty, "MicrophoneImage");

            mMicrophoneStackLayout = new StackLayout
            {
                BackgroundColor = Color.Transparent,
                HorizontalOptions = LayoutOptions.End,
                VerticalOptions = LayoutOptions.FillAndExpand,
                Children =
                {
                    new StackLayout
                    {
                        HorizontalOptions = LayoutOptions.End,
                        Orientation = StackOrientation.Horizontal,
                        VerticalOptions = LayoutOptions.Center,
                        Children = { new ContentView { VerticalOptions = LayoutOptions.FillAndExpand, Content = mMicrophoneImage } }
                    }
                }
            };
            mMicrophoneStackLayout.SetBinding(VisualElement.IsVisibleProperty, "MicrophoneIsVisible");

            mCredentialImageButton = new ImageButton
            {
                Margin = new Thickness(0, 8, 4, 0),
                Aspect = Aspect.AspectFill,
                BackgroundColor = Color.Transparent,
                HeightRequest = 32,
                HorizontalOptions = LayoutOptions.End,
                Source = "credential_blue.png",
                WidthRequest = 32
            };
            mCredentialImageButton.Clicked += mCredentialImageButton_Clicked;

            var credentialLayout = new StackLayout
            {
                BackgroundColor = Color.Transparent,
                HorizontalOptions = LayoutOptions.End,
                VerticalOptions = LayoutOptions.FillAndExpand,
                Children =
                {
                    new StackLayout
                    {
                        HorizontalOptions = LayoutOptions.End,
                        Orientation = StackOrientation.Horizontal,
                        VerticalOptions = LayoutOptions.Center,
                        Children = { new ContentView { VerticalOptions = LayoutOptions.FillAndExpand, Content = mCredentialImageButton } }
                    }
                }
            };
            Grid.SetColumn(credentialLayout, 1);

            var iconGrid = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = GridLength.Star },
                    new ColumnDefinition { Width = new GridLength(40) }
                },
                RowDefinitions = { new RowDefinition { Height = GridLength.Star } },
                Children = { mMicrophoneStackLayout, credentialLayout }
            };
            Grid.SetColumn(iconGrid, 2);

            var topBarGrid = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = new GridLength(0) },
                    new ColumnDefinition { Width = GridLength.Star },
                    new ColumnDefinition { Width = GridLength.Star },
                    new ColumnDefinition { Width = new GridLength(4) }
                },
                RowDefinitions = { new RowDefinition { Height = new GridLength(40) } },
                Children = { logoContainer, iconGrid }
            };
            var topBarContent = new ContentView { HorizontalOptions = LayoutOptions.FillAndExpand, Content = topBarGrid };
            Grid.SetRow(topBarContent, 1);

            mTopBarStackLayout = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                VerticalOptions = LayoutOptions.Start,
                Children =
                {
                    new Grid
                    {
                        HorizontalOptions = LayoutOptions.FillAndExpand,
                        RowDefinitions =
                        {
                            new RowDefinition { Height = new GridLength(5) },
                            new RowDefinition { Height = GridLength.Auto }
                        },
                        Children = { topBarContent }
                    }
                }
            };
            pageLayout.Children.Add(mTopBarStackLayout);

            // Location disabled notice
            mLocationDisabledImageButton = new ImageButton
            {
                Margin = new Thickness(0, 2, 0, 0),
                Aspect = Aspect.AspectFit,
                BackgroundColor = Color.Transparent,
                HeightRequest = 24,
                HorizontalOptions = LayoutOptions.Start,
                Source = "information_blue.png"
            };
            mLocationDisabledImageButton.Clicked += mLocationDisabledImageButton_Clicked;

            mLocationDisabledLabel = new Label
            {
                Margin = new Thickness(0),
                FontAttributes = FontAttributes.Bold,
                HorizontalTextAlignment = TextAlignment.Start,
                LineBreakMode = LineBreakMode.WordWrap,
                Text = AppResources.LocationDisabledLabel,
                TextColor = accentColor,
                VerticalTextAlignment = TextAlignment.Center
            };
            Grid.SetColumn(mLocationDisabledLabel, 1);

            mOpenLocationSettingButton = new Button
            {
                Padding = new Thickness(10, 0, 10, 0),
                BackgroundColor = accentColor,
                CornerRadius = 10,
                FontAttributes = FontAttributes.None,
                HeightRequest = 40,
                HorizontalOptions = LayoutOptions.EndAndExpand,
                Text = AppResources.Enable,
                TextColor = Color.White,
                VerticalOptions = LayoutOptions.Center
            };
            mOpenLocationSettingButton.Clicked += mOpenLocationSettingButton_Clicked;
            Grid.SetColumn(mOpenLocationSettingButton, 2);

            var locationDisabledGrid = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = new GridLength(24) },
                    new ColumnDefinition { Width = GridLength.Star },
                    new ColumnDefinition { Width = GridLength.Star }
                },
                RowDefinitions = { new RowDefinition { Height = GridLength.Auto } },
                Children = { mLocationDisabledImageButton, mLocationDisabledLabel, mOpenLocationSettingButton }
            };

            var locationDisabledLayout = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                VerticalOptions = LayoutOptions.Start,
                Children = { CreateCard(locationDisabledGrid) }
            };
            locationDisabledLayout.SetBinding(VisualElement.IsVisibleProperty, "LocationDisabled");
            pageLayout.Children.Add(locationDisabledLayout);

            // Recognized speech
            var speechImage = new Image
            {
                Margin = new Thickness(0, 2, 0, 0),
                Aspect = Aspect.AspectFill,
                BackgroundColor = Color.Transparent,
                HeightRequest = 28,
                HorizontalOptions = LayoutOptions.Start
            };
            speechImage.SetBinding(Image.SourceProperty, "MicrophoneImage");

            mSpeechLabel = new Label
            {
                Margin = new Thickness(0),
                FontAttributes = FontAttributes.Italic,
                HorizontalOptions = LayoutOptions.StartAndExpand,
                HorizontalTextAlignment = TextAlignment.Start,
                LineBreakMode = LineBreakMode.HeadTruncation,
                Style = regularLabelStyle,
                TextColor = Color.Black,
                VerticalOptions = LayoutOptions.Center,
                VerticalTextAlignment = TextAlignment.Center
            };
            mSpeechLabel.SetBinding(Label.TextProperty, "SpeechText");
            Grid.SetColumn(mSpeechLabel, 1);

            var speechGrid = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = GridLength.Star },
                    new ColumnDefinition { Width = new GridLength(10, GridUnitType.Star) }
                },
                RowDefinitions = { new RowDefinition { Height = GridLength.Auto } },
                Children = { speechImage, mSpeechLabel }
            };

            mSpeechStackLayout = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                VerticalOptions = LayoutOptions.Start,
                Children = { CreateCard(speechGrid) }
            };
            mSpeechStackLayout.SetBinding(VisualElement.IsVisibleProperty, "SpeechTextIsVisible");
            pageLayout.Children.Add(mSpeechStackLayout);

            // Pending registration code
            mRegistrationCodeLabel = new Label
            {
                FontAttributes = FontAttributes.Bold,
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                LineBreakMode = LineBreakMode.WordWrap,
                Style = regularLabelStyle,
                Text = AppResources.PendingRegistrationCode,
                TextColor = Color.Black,
                VerticalOptions = LayoutOptions.Center,
                VerticalTextAlignment = TextAlignment.Center
            };
            Grid.SetColumn(mRegistrationCodeLabel, 1);

            mRegistrationCodeImageButton = new ImageButton
            {
                Margin = new Thickness(0),
                Aspect = Aspect.AspectFill,
                BackgroundColor = Color.Transparent,
                HeightRequest = 32,
                HorizontalOptions = LayoutOptions.EndAndExpand,
                Source = "information_blue.png",
                WidthRequest = 32
            };
            mRegistrationCodeImageButton.Clicked += mRegistrationCodeImageButton_Clicked;

            var registrationCodeButtonLayout = new StackLayout
            {
                BackgroundColor = Color.Transparent,
                HorizontalOptions = LayoutOptions.EndAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                Children =
                {
                    new StackLayout
                    {
                        HorizontalOptions = LayoutOptions.EndAndExpand,
                        Orientation = StackOrientation.Horizontal,
                        VerticalOptions = LayoutOptions.Center,
                        Children = { new ContentView { VerticalOptions = LayoutOptions.FillAndExpand, Content = mRegistrationCodeImageButton } }
                    }
                }
            };
            Grid.SetColumn(registrationCodeButtonLayout, 2);

            var registrationCodeGrid = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = new GridLength(4) },
                    new ColumnDefinition { Width = GridLength.Auto },
                    new ColumnDefinition { Width = GridLength.Star }
                },
                RowDefinitions = { new RowDefinition { Height = GridLength.Auto } },
                Children = { mRegistrationCodeLabel, registrationCodeButtonLayout }
            };

            var registrationCodeTapGestureRecognizer = new TapGestureRecognizer { NumberOfTapsRequired = 1 };
            registrationCodeTapGestureRecognizer.Tapped += TapGestureRecognizer_Tapped;

            mPendingRegistrationCodeStackLayout = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                VerticalOptions = LayoutOptions.Start,
                Children = { CreateCard(registrationCodeGrid) }
            };
            mPendingRegistrationCodeStackLayout.GestureRecognizers.Add(registrationCodeTapGestureRecognizer);
            mPendingRegistrationCodeStackLayout.SetBinding(VisualElement.IsVisibleProperty, "PendingRegistrationCodeIsVisible");
            pageLayout.Children.Add(mPendingRegistrationCodeStackLayout);

            // Detected sites
            mSiteListView = new ListView(ListViewCachingStrategy.RecycleElement)
            {
                BackgroundColor = Color.White,
                HasUnevenRows = true,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                SelectionMode = ListViewSelectionMode.None,
                SeparatorVisibility = SeparatorVisibility.None,
                VerticalOptions = LayoutOptions.Start
            };
            mSiteListView.SetBinding(VisualElement.HeightRequestProperty, "SiteListViewHeight");

            var siteFrame = new Frame
            {
                Padding = new Thickness(4, 0, 4, 0),
                BackgroundColor = Color.White,
                HasShadow = false,
                Content = mSiteListView
            };
            var siteStackLayout = new StackLayout { Children = { siteFrame } };
            var siteGrid = new Grid
            {
                ColumnDefinitions = { new ColumnDefinition { Width = GridLength.Star } },
                RowDefinitions = { new RowDefinition { Height = GridLength.Auto } },
                Children = { siteStackLayout }
            };

            mSitesContentView = new ContentView { Content = siteGrid };
            mSitesContentView.SetBinding(VisualElement.IsVisibleProperty, "DevicesDetected");

            var sitesScrollView = new ScrollView { Content = mSitesContentView };
            var sitesLayout = new StackLayout { Children = { sitesScrollView } };

            var siteItemTemplate = new DataTemplate();
            ((Xamarin.Forms.Internals.IDataTemplate)siteItemTemplate).LoadTemplate = new SiteItemTemplate
            {
                parentValues = new object[] { siteItemTemplate, mSiteListView, siteFrame, siteStackLayout, siteGrid, mSitesContentView, sitesScrollView, sitesLayout, pageLayout, this },
                root = this
            }.LoadDataTemplate;
            mSiteListView.ItemTemplate = siteItemTemplate;

            pageLayout.Children.Add(sitesLayout);

            // No reader detected
            var noReaderImageGrid = new Grid
            {
                Padding = new Thickness(0, 30),
                ColumnDefinitions = { new ColumnDefinition { Width = new GridLength(80) } },
                RowDefinitions = { new RowDefinition { Height = new GridLength(80) } },
                Children =
                {
                    new Image
                    {
                        Aspect = Aspect.AspectFill,
                        BackgroundColor = Color.Transparent,
                        Source = "bluetooth_gray.png"
                    }
                }
            };
            Grid.SetColumn(noReaderImageGrid, 1);

            mNoReaderInfoLabel = new Label
            {
                HorizontalTextAlignment = TextAlignment.Center,
                Text = AppResources.NoReaderInformation,
                TextColor = Color.Black
            };
            Grid.SetRow(mNoReaderInfoLabel, 1);
            Grid.SetColumnSpan(mNoReaderInfoLabel, 3);

            mNoReaderMoreInfoLabel = new Label
            {
                HorizontalTextAlignment = TextAlignment.Center,
                Text = AppResources.NoReaderMoreInformation,
                TextColor = Color.Black
            };
            Grid.SetRow(mNoReaderMoreInfoLabel, 2);
            Grid.SetColumnSpan(mNoReaderMoreInfoLabel, 3);

            mNoReaderInfo = new StackLayout
            {
                Margin = new Thickness(30, 0, 30, 0),
                VerticalOptions = LayoutOptions.StartAndExpand,
                Children =
                {
                    new Grid
                    {
                        ColumnDefinitions =
                        {
                            new ColumnDefinition { Width = GridLength.Star },
                            new ColumnDefinition { Width = GridLength.Auto },
                            new ColumnDefinition { Width = GridLength.Star }
                        },
                        RowDefinitions =
                        {
                            new RowDefinition { Height = GridLength.Auto },
                            new RowDefinition { Height = GridLength.Auto },
                            new RowDefinition { Height = GridLength.Auto }
                        },
                        Children = { noReaderImageGrid, mNoReaderInfoLabel, mNoReaderMoreInfoLabel }
                    }
                }
            };
            mNoReaderInfo.SetBinding(VisualElement.IsVisibleProperty, "NoDevicesDetected");
            pageLayout.Children.Add(mNoReaderInfo);

            mNoReaderInfoImageButton = new ImageButton
            {
                Margin = new Thickness(0),
                Aspect = Aspect.AspectFill,
                BackgroundColor = Color.Transparent,
                HeightRequest = 32,
                HorizontalOptions = LayoutOptions.EndAndExpand,
                Source = "information_blue.png",
                WidthRequest = 32
            };
            mNoReaderInfoImageButton.Clicked += mNoReaderInfoImageButton_Clicked;

            var noReaderInfoButtonLayout = new StackLayout
            {
                BackgroundColor = Color.Transparent,
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                VerticalOptions = LayoutOptions.CenterAndExpand,
                Children =
                {
                    new StackLayout
                    {
                        HorizontalOptions = LayoutOptions.CenterAndExpand,
                        Orientation = StackOrientation.Horizontal,
                        VerticalOptions = LayoutOptions.Center,
                        Children = { new ContentView { VerticalOptions = LayoutOptions.FillAndExpand, Content = mNoReaderInfoImageButton } }
                    }
                }
            };
            noReaderInfoButtonLayout.SetBinding(VisualElement.IsVisibleProperty, "NoDevicesDetected");
            pageLayout.Children.Add(noReaderInfoButtonLayout);

            // Bluetooth unavailable
            mBluetoothUnavailableLabel = new Label
            {
                HorizontalTextAlignment = TextAlignment.Center,
                Text = AppResources.BluetoothUnavailableLabel,
                TextColor = accentColor
            };

            var bluetoothUnavailableLayout = new StackLayout
            {
                BackgroundColor = Color.Transparent,
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                VerticalOptions = LayoutOptions.CenterAndExpand,
                Children =
                {
                    new StackLayout
                    {
                        Padding = new Thickness(30, 0, 30, 0),
                        HorizontalOptions = LayoutOptions.CenterAndExpand,
                        Orientation = StackOrientation.Horizontal,
                        VerticalOptions = LayoutOptions.Center,
                        Children = { new ContentView { VerticalOptions = LayoutOptions.FillAndExpand, Content = mBluetoothUnavailableLabel } }
                    }
                }
            };
            bluetoothUnavailableLayout.SetBinding(VisualElement.IsVisibleProperty, "BluetoothUnavailable");
            pageLayout.Children.Add(bluetoothUnavailableLayout);

            // NFC scan area
            mScanningLabel = new Label
            {
                FontAttributes = FontAttributes.Bold,
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                Style = regularLabelStyle,
                Text = AppResources.Scanning,
                TextColor = accentColor,
                VerticalOptions = LayoutOptions.Center,
                VerticalTextAlignment = TextAlignment.Center
            };

            var scanningLayout = new StackLayout
            {
                Margin = new Thickness(0),
                HorizontalOptions = LayoutOptions.StartAndExpand,
                Orientation = StackOrientation.Horizontal,
                Children = { CreateIconLabelGrid(CreateNfcImage(), mScanningLabel) }
            };
            scanningLayout.SetBinding(VisualElement.IsVisibleProperty, "ScanningLabelIsVisible");
            Grid.SetColumn(scanningLayout, 1);

            mNFCNotAvailableImage = CreateNfcImage();
            mNFCNotAvailableImage.SetBinding(VisualElement.IsVisibleProperty, "NFCNotAvailableImageIsVisible");

            mNFCNotAvailableLabel = new Label
            {
                FontAttributes = FontAttributes.Bold,
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                Style = regularLabelStyle,
                TextColor = Color.Black,
                VerticalOptions = LayoutOptions.Center,
                VerticalTextAlignment = TextAlignment.Center
            };
            mNFCNotAvailableLabel.SetBinding(Label.TextProperty, "NFCNotAvailableText");

            var nfcNotAvailableLayout = new StackLayout
            {
                Margin = new Thickness(0),
                HorizontalOptions = LayoutOptions.StartAndExpand,
                Orientation = StackOrientation.Horizontal,
                Children = { CreateIconLabelGrid(mNFCNotAvailableImage, mNFCNotAvailableLabel) }
            };
            nfcNotAvailableLayout.SetBinding(VisualElement.IsVisibleProperty, "NFCNotAvailableLabelIsVisible");
            Grid.SetColumn(nfcNotAvailableLayout, 1);

            mScanButtonLabel = new Label
            {
                FontAttributes = FontAttributes.Bold,
                HorizontalOptions = LayoutOptions.Start,
                HorizontalTextAlignment = TextAlignment.End,
                Style = regularLabelStyle,
                Text = AppResources.Scan,
                TextColor = accentColor,
                VerticalOptions = LayoutOptions.Center,
                VerticalTextAlignment = TextAlignment.Center
            };

            mScanButtonTapGestureRecognizer = new TapGestureRecognizer { NumberOfTapsRequired = 1 };
            mScanButtonTapGestureRecognizer.Tapped += mScanButtonTapGestureRecognizer_Tapped;

            mScanButton = new StackLayout
            {
                Margin = new Thickness(54, 0, 0, 0),
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                Orientation = StackOrientation.Horizontal,
                Children =
                {
                    new Frame
                    {
                        Padding = new Thickness(10, 0, 10, 0),
                        BackgroundColor = Color.FromRgb(250, 250, 250),
                        BorderColor = Color.FromRgb(240, 240, 240),
                        CornerRadius = 10,
                        HasShadow = false,
                        Content = CreateIconLabelGrid(CreateNfcImage(), mScanButtonLabel)
                    }
                }
            };
            mScanButton.GestureRecognizers.Add(mScanButtonTapGestureRecognizer);
            mScanButton.SetBinding(VisualElement.IsVisibleProperty, "ScanButtonIsVisible");
            Grid.SetColumn(mScanButton, 1);

            mScanButtonHelp = CreateHelpButton();

            var scanButtonHelpLayout = new StackLayout
            {
                HorizontalOptions = LayoutOptions.EndAndExpand,
                Orientation = StackOrientation.Horizontal,
                Children = { mScanButtonHelp }
            };
            scanButtonHelpLayout.SetBinding(VisualElement.IsVisibleProperty, "NFCShowHelpIsVisible");
            Grid.SetColumn(scanButtonHelpLayout, 2);

            mScanContentView = new StackLayout
            {
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                Orientation = StackOrientation.Horizontal,
                VerticalOptions = LayoutOptions.EndAndExpand,
                Children =
                {
                    new Grid
                    {
                        ColumnDefinitions =
                        {
                            new ColumnDefinition { Width = new GridLength(10) },
                            new ColumnDefinition { Width = new GridLength(6, GridUnitType.Star) },
                            new ColumnDefinition { Width = GridLength.Star },
                            new ColumnDefinition { Width = new GridLength(10) }
                        },
                        RowDefinitions = { new RowDefinition { Height = GridLength.Auto } },
                        Children = { scanningLayout, nfcNotAvailableLayout, mScanButton, scanButtonHelpLayout }
                    }
                }
            };
            mScanContentView.SetBinding(VisualElement.IsVisibleProperty, "ScanContentIsVisible");
            pageLayout.Children.Add(mScanContentView);

            mNoScanButtonHelp = CreateHelpButton();

            var noScanButtonHelpLayout = new StackLayout
            {
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                Orientation = StackOrientation.Horizontal,
                Children = { mNoScanButtonHelp }
            };
            noScanButtonHelpLayout.SetBinding(VisualElement.IsVisibleProperty, "NoNFCShowHelpIsVisible");
            pageLayout.Children.Add(noScanButtonHelpLayout);

            Content = pageLayout;
        }

        /// <summary>
        /// Wraps content in a light inner frame inside a gray outer frame that requests at least
        /// 100 height, beneath a 1-unit spacer row.
        /// </summary>
        private static Grid CreateCard(View content)
        {
            var innerFrame = new Frame
            {
                Margin = new Thickness(12, 6, 10, 6),
                Padding = new Thickness(8),
                BackgroundColor = Color.FromRgb(252, 252, 252),
                BorderColor = Color.FromRgb(239, 239, 239),
                CornerRadius = 10,
                HasShadow = false,
                Content = content
            };
            // Puts the frame in the star column of the 4|*|4 grid, not in the 4-unit column 0.
            Grid.SetColumn(innerFrame, 1);

            var outerFrame = new Frame
            {
                Margin = new Thickness(6, 2, 6, 2),
                Padding = new Thickness(4),
                BackgroundColor = Color.FromRgb(240, 240, 240),
                BorderColor = Color.FromRgb(239, 239, 239),
                CornerRadius = 10,
                HasShadow = false,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                MinimumHeightRequest = 100,
                VerticalOptions = LayoutOptions.Start,
                Content = new Grid
                {
                    ColumnDefinitions =
                    {
                        new ColumnDefinition { Width = new GridLength(4) },
                        new ColumnDefinition { Width = GridLength.Star },
                        new ColumnDefinition { Width = new GridLength(4) }
                    },
                    RowDefinitions = { new RowDefinition { Height = GridLength.Auto } },
                    Children = { innerFrame }
                }
            };
            // Row 0 is the 1-unit spacer, so the frame goes in the Auto row.
            Grid.SetRow(outerFrame, 1);

            return new Grid
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                RowDefinitions =
                {
                    new RowDefinition { Height = new GridLength(1) },
                    new RowDefinition { Height = GridLength.Auto }
                },
                Children = { outerFrame }
            };
        }

        /// <summary>
        /// Overwrites the Grid.Column of both views, so any column a caller set before is lost. The
        /// Auto column fits the icon (50 wide for the NFC image), and the label takes the remaining
        /// star width.
        /// </summary>
        private static Grid CreateIconLabelGrid(View icon, View label)
        {
            Grid.SetColumn(icon, 1);
            Grid.SetColumn(label, 2);

            return new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = new GridLength(4) },
                    new ColumnDefinition { Width = GridLength.Auto },
                    new ColumnDefinition { Width = GridLength.Star },
                    new ColumnDefinition { Width = new GridLength(4) }
                },
                RowDefinitions = { new RowDefinition { Height = GridLength.Auto } },
                Children = { icon, label }
            };
        }

        /// <summary>
        /// Returns a new Image on each call, so the scanning row, the NFC-unavailable row and the
        /// scan button each get their own instance.
        /// </summary>
        private static Image CreateNfcImage()
        {
            return new Image
            {
                Aspect = Aspect.AspectFit,
                BackgroundColor = Color.Transparent,
                HeightRequest = 60,
                HorizontalOptions = LayoutOptions.Start,
                Source = "nfcscan",
                VerticalOptions = LayoutOptions.Center,
                WidthRequest = 50
            };
        }

        private ImageButton CreateHelpButton()
        {
            var button = new ImageButton
            {
                Aspect = Aspect.AspectFit,
                BackgroundColor = Color.Transparent,
                HeightRequest = 40,
                HorizontalOptions = LayoutOptions.EndAndExpand,
                Source = "help",
                VerticalOptions = LayoutOptions.Center,
                WidthRequest = 50
            };
            // Both help buttons share this handler, so only the sender tells them apart.
            button.Clicked += mScanButtonHelp_Clicked;
            return button;
        }
    }
}
