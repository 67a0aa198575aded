/*
 * Builds the door settings page in code. It has a title bar with a back button and two title
 * labels, a framed list of five unlocking-trigger rows, a pairing checkbox row that starts hidden,
 * an unlock-distance panel with ten signal bars and a 0–100 slider, and an apply-to-all button.
 * InitializeComponent creates every control, keeps the ones the class reads later in fields, and
 * wires their events to the page's handlers. The static helpers supply shared frame, bar and
 * per-platform margin settings so repeated sections look alike.
 */
using Xamarin.Forms;
using Acr.UserDialogs;
using Dralelin.Logging;
using Bluetooth.Dralelin.Helpers;
using Bluetooth.Dralelin.CustomContols;
using Bluetooth.Dralelin.Resources;

namespace Bluetooth.Dralelin.Views
{
    public partial class DoorPage : ContentPage
    {
        private ImageButton Back;
        private Label mDoorTitleLabel;
        private Label mPartitionTitleLabel;
        /// <summary>
        /// Each unlocking trigger owns five fields (row layout, tap recognizer, image, radio
        /// button, label), created empty in InitializeComponent and then filled by
        /// BuildUnlockingTrigger.
        /// </summary>
        private StackLayout mTouchStackLayout;
        private TapGestureRecognizer mTapGestureRecognizer_UnlockingTrigger_Touch;
        private Image mTouchImage;
        private CustomRadioButton mTouchRadioButton;
        private Label mTouchLabel;
        private StackLayout mNFCStackLayout;
        private TapGestureRecognizer mTapGestureRecognizer_UnlockingTrigger_NFC;
        private Image mNFCImage;
        private CustomRadioButton mNFCRadioButton;
        private Label mNFCLabel;
        private StackLayout mAutomaticStackLayout;
        private TapGestureRecognizer mTapGestureRecognizer_UnlockingTrigger_Automatic;
        private Image mAutomaticImage;
        private CustomRadioButton mAutomaticRadioButton;
        private Label mAutomaticLabel;
        private StackLayout mBiometricStackLayout;
        private TapGestureRecognizer mTapGestureRecognizer_UnlockingTrigger_Biometric;
        private Image mBiometricImage;
        private CustomRadioButton mBiometricRadioButton;
        private Label mBiometricLabel;
        private StackLayout mVoiceLayout;
        private TapGestureRecognizer mTapGestureRecognizer_UnlockingTrigger_Voice;
        private Image mVoiceImage;
        private CustomRadioButton mVoiceRadioButton;
        private Label mVoiceLabel;
        private StackLayout mOpenDoorVoiceLabelLayout;
        private Label mOpenDoorVoiceLabel;
        /// <summary>
        /// Created with IsVisible false, so the pairing row stays hidden until other code shows it.
        /// </summary>
        private StackLayout mPairingStackLayout;
        private TapGestureRecognizer mTapGestureRecognizer_PairingEnabled;
        private CheckBox mPairingEnabledCheckBox;
        /// <summary>
        /// Ten bars sit in columns 0–9 of a grid whose columns are 15 wide each; all start light
        /// gray from CreateRssiBar.
        /// </summary>
        private Button RSSIBarColor_10;
        private Button RSSIBarColor_20;
        private Button RSSIBarColor_30;
        private Button RSSIBarColor_40;
        private Button RSSIBarColor_50;
        private Button RSSIBarColor_60;
        private Button RSSIBarColor_70;
        private Button RSSIBarColor_80;
        private Button RSSIBarColor_90;
        private Button RSSIBarColor_100;
        /// <summary>
        /// Range is fixed at 0 to 100; mSliderLabel sits in the cell to its right.
        /// </summary>
        private Slider RSSISlider;
        private Label mSliderLabel;
        private Button mApplyAll;

        /// <summary>
        /// The main grid has a 4-unit spacer row at top and bottom and six auto rows in between:
        /// heading, triggers, pairing, distance heading, distance panel and apply. Its columns are
        /// sized 1:3:1, but every child spans all three.
        /// </summary>
        private void InitializeComponent()
        {
            Color accentColor = Color.FromRgb(42, 128, 199);
            Color frameColor = Color.FromRgb(252, 252, 252);
            Style regularLabelStyle = (Style)Application.Current.Resources["RegularLabelStyle"];
            double smallFontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label));

            SetValue(Xamarin.Forms.PlatformConfiguration.iOSSpecific.Page.UseSafeAreaProperty, true);
            Appearing += ContentPage_Appearing;
            Disappearing += ContentPage_Disappearing;
            NavigationPage.SetHasBackButton(this, false);

            // Title bar
            var titleLayout = new StackLayout { Orientation = StackOrientation.Horizontal };

            Back = new ImageButton
            {
                Margin = new Thickness(0, 2, 16, 0),
                Aspect = Aspect.AspectFill,
                BackgroundColor = Color.Transparent,
                HeightRequest = 32,
                HorizontalOptions = LayoutOptions.Start,
                Source = "arrow_backward_blue",
                VerticalOptions = LayoutOptions.CenterAndExpand,
                WidthRequest = 32
            };
            Back.Clicked += Back_Clicked;
            titleLayout.Children.Add(Back);

            var titleGrid = new Grid
            {
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                VerticalOptions = LayoutOptions.CenterAndExpand,
                Margin = OnPlatformMargin(new Thickness(-28, 2, 0, 0), new Thickness(-60, -2, 0, 0))
            };
            titleGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
            titleGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            titleGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            mDoorTitleLabel = new Label
            {
                FontAttributes = FontAttributes.Bold,
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                LineBreakMode = LineBreakMode.TailTruncation,
                VerticalOptions = LayoutOptions.Start
            };
            titleGrid.Children.Add(mDoorTitleLabel, 0, 0);

            mPartitionTitleLabel = new Label
            {
                Margin = new Thickness(0, -6, 0, 0),
                FontAttributes = FontAttributes.None,
                FontSize = smallFontSize,
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                LineBreakMode = LineBreakMode.TailTruncation,
                TextColor = accentColor,
                VerticalOptions = LayoutOptions.Start
            };
            titleGrid.Children.Add(mPartitionTitleLabel, 0, 1);

            titleLayout.Children.Add(titleGrid);
            NavigationPage.SetTitleView(this, titleLayout);

            // Page content
            var mainGrid = new Grid { BackgroundColor = Color.White };
            mainGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
            mainGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(3, GridUnitType.Star) });
            mainGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
            mainGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(4) });
            for (int i = 0; i < 6; i++)
            {
                mainGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            }
            mainGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(4) });

            var unlockModesLabel = new Label
            {
                Margin = new Thickness(14, 2, 2, 2),
                FontAttributes = FontAttributes.Bold,
                Style = regularLabelStyle,
                Text = AppResources.UnlockModes,
                TextColor = Color.Black
            };
            mainGrid.Children.Add(unlockModesLabel, 0, 1);
            Grid.SetColumnSpan(unlockModesLabel, 3);

            // Unlocking triggers
            var unlockModesLayout = new StackLayout();
            var unlockModesFrame = CreateSectionFrame(frameColor);

            var unlockModesGrid = new Grid();
            unlockModesGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            unlockModesGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(4) });
            for (int i = 0; i < 6; i++)
            {
                unlockModesGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            }
            unlockModesGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(4) });

            mTouchStackLayout = new StackLayout();
            mTapGestureRecognizer_UnlockingTrigger_Touch = new TapGestureRecognizer();
            mTapGestureRecognizer_UnlockingTrigger_Touch.Tapped += mTapGestureRecognizer_UnlockingTrigger_Touch_Tapped;
            mTouchImage = new Image();
            mTouchRadioButton = new CustomRadioButton();
            mTouchLabel = new Label();
            BuildUnlockingTrigger(mTouchStackLayout, mTapGestureRecognizer_UnlockingTrigger_Touch, mTouchImage, "touchbw",
                mTouchRadioButton, mTouchLabel, AppResources.UnlockingTrigger_Touch, regularLabelStyle, accentColor);
            unlockModesGrid.Children.Add(mTouchStackLayout, 0, 1);

            mNFCStackLayout = new StackLayout();
            mTapGestureRecognizer_UnlockingTrigger_NFC = new TapGestureRecognizer();
            mTapGestureRecognizer_UnlockingTrigger_NFC.Tapped += mTapGestureRecognizer_UnlockingTrigger_NFC_Tapped;
            mNFCImage = new Image();
            mNFCRadioButton = new CustomRadioButton();
            mNFCLabel = new Label();
            BuildUnlockingTrigger(mNFCStackLayout, mTapGestureRecognizer_UnlockingTrigger_NFC, mNFCImage, "nfcscanbw",
                mNFCRadioButton, mNFCLabel, AppResources.UnlockingTrigger_NFC, regularLabelStyle, accentColor);
            unlockModesGrid.Children.Add(mNFCStackLayout, 0, 2);

            mAutomaticStackLayout = new StackLayout();
            mTapGestureRecognizer_UnlockingTrigger_Automatic = new TapGestureRecognizer();
            mTapGestureRecognizer_UnlockingTrigger_Automatic.Tapped += mTapGestureRecognizer_UnlockingTrigger_Automatic_Tapped;
            mAutomaticImage = new Image();
            mAutomaticRadioButton = new CustomRadioButton();
            mAutomaticLabel = new Label();
            BuildUnlockingTrigger(mAutomaticStackLayout, mTapGestureRecognizer_UnlockingTrigger_Automatic, mAutomaticImage, "autobw",
                mAutomaticRadioButton, mAutomaticLabel, AppResources.UnlockingTrigger_Automatic, regularLabelStyle, accentColor);
            unlockModesGrid.Children.Add(mAutomaticStackLayout, 0, 3);

            mBiometricStackLayout = new StackLayout();
            mTapGestureRecognizer_UnlockingTrigger_Biometric = new TapGestureRecognizer();
            mTapGestureRecognizer_UnlockingTrigger_Biometric.Tapped += mTapGestureRecognizer_UnlockingTrigger_Biometric_Tapped;
            mBiometricImage = new Image();
            mBiometricRadioButton = new CustomRadioButton();
            mBiometricLabel = new Label();
            BuildUnlockingTrigger(mBiometricStackLayout, mTapGestureRecognizer_UnlockingTrigger_Biometric, mBiometricImage, "fingerprintbw",
                mBiometricRadioButton, mBiometricLabel, AppResources.UnlockingTrigger_Biometric, regularLabelStyle, accentColor);
            unlockModesGrid.Children.Add(mBiometricStackLayout, 0, 4);

            mVoiceLayout = new StackLayout();
            mTapGestureRecognizer_UnlockingTrigger_Voice = new TapGestureRecognizer();
            mTapGestureRecognizer_UnlockingTrigger_Voice.Tapped += mTapGestureRecognizer_UnlockingTrigger_Voice_Tapped;
            mVoiceImage = new Image();
            mVoiceRadioButton = new CustomRadioButton();
            mVoiceLabel = new Label();
            BuildUnlockingTrigger(mVoiceLayout, mTapGestureRecognizer_UnlockingTrigger_Voice, mVoiceImage, "voicebw",
                mVoiceRadioButton, mVoiceLabel, AppResources.UnlockingTrigger_Voice, regularLabelStyle, accentColor);
            unlockModesGrid.Children.Add(mVoiceLayout, 0, 5);

            mOpenDoorVoiceLabelLayout = new StackLayout { Orientation = StackOrientation.Horizontal };
            mOpenDoorVoiceLabel = new Label
            {
                Style = regularLabelStyle,
                Text = AppResources.SayOpenDoorVoiceCommand,
                TextColor = Color.Black,
                VerticalOptions = LayoutOptions.Center,
                Margin = OnPlatformMargin(new Thickness(77, -10, 0, 0), new Thickness(84, -10, 0, 0))
            };
            mOpenDoorVoiceLabelLayout.Children.Add(mOpenDoorVoiceLabel);
            unlockModesGrid.Children.Add(mOpenDoorVoiceLabelLayout, 0, 6);

            unlockModesFrame.Content = unlockModesGrid;
            unlockModesLayout.Children.Add(unlockModesFrame);
            mainGrid.Children.Add(unlockModesLayout, 0, 2);
            Grid.SetColumnSpan(unlockModesLayout, 3);

            // Pairing
            mPairingStackLayout = new StackLayout
            {
                IsVisible = false,
                Orientation = StackOrientation.Horizontal
            };
            var pairingFrame = CreateSectionFrame(frameColor);
            var pairingLayout = new StackLayout { Orientation = StackOrientation.Horizontal };

            mTapGestureRecognizer_PairingEnabled = new TapGestureRecognizer { NumberOfTapsRequired = 1 };
            mTapGestureRecognizer_PairingEnabled.Tapped += mTapGestureRecognizer_PairingEnabled_Tapped;
            pairingLayout.GestureRecognizers.Add(mTapGestureRecognizer_PairingEnabled);

            mPairingEnabledCheckBox = new CheckBox();
            mPairingEnabledCheckBox.CheckedChanged += mPairingEnabledCheckBox_CheckedChanged;
            pairingLayout.Children.Add(mPairingEnabledCheckBox);

            var pairingLabel = new Label
            {
                FontAttributes = FontAttributes.Bold,
                Style = regularLabelStyle,
                Text = AppResources.BluetoothPairingEnabled,
                TextColor = Color.Black,
                Margin = OnPlatformMargin(new Thickness(-14, 11, 0, 0), new Thickness(0, 4, 0, 0))
            };
            pairingLayout.Children.Add(pairingLabel);

            pairingFrame.Content = pairingLayout;
            mPairingStackLayout.Children.Add(pairingFrame);
            mainGrid.Children.Add(mPairingStackLayout, 0, 3);
            Grid.SetColumnSpan(mPairingStackLayout, 3);

            // Unlock distance
            var unlockDistanceLabel = new Label
            {
                Margin = new Thickness(14, 10, 2, 2),
                FontAttributes = FontAttributes.Bold,
                Style = regularLabelStyle,
                Text = AppResources.UnlockDistanceSetting,
                TextColor = Color.Black
            };
            mainGrid.Children.Add(unlockDistanceLabel, 0, 4);
            Grid.SetColumnSpan(unlockDistanceLabel, 3);

            var distanceGrid = new Grid();
            distanceGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(4) });
            distanceGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            distanceGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(4) });
            distanceGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            var distanceLayout = new StackLayout { VerticalOptions = LayoutOptions.Center };
            var distanceFrame = new Frame
            {
                Margin = new Thickness(2, 2, 2, 2),
                Padding = new Thickness(10, 0, 10, -10),
                BackgroundColor = frameColor,
                BorderColor = Color.WhiteSmoke,
                CornerRadius = 5,
                HasShadow = false,
                HorizontalOptions = LayoutOptions.Fill,
                VerticalOptions = LayoutOptions.CenterAndExpand
            };

            var signalGrid = new Grid();
            signalGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
            signalGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            signalGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
            for (int i = 0; i < 6; i++)
            {
                signalGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            }
            signalGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(5) });

            var signalStrengthLabel = new Label
            {
                Margin = new Thickness(10, 8, 10, 0),
                FontSize = smallFontSize,
                HorizontalOptions = LayoutOptions.Center,
                HorizontalTextAlignment = TextAlignment.Center,
                LineBreakMode = LineBreakMode.WordWrap,
                Text = AppResources.UnlockDistanceBasedOnStrength,
                TextColor = Color.Black,
                VerticalOptions = LayoutOptions.Center,
                VerticalTextAlignment = TextAlignment.Center
            };
            signalGrid.Children.Add(signalStrengthLabel, 0, 0);
            Grid.SetColumnSpan(signalStrengthLabel, 3);

            var signalCloserLabel = new Label
            {
                Margin = new Thickness(10, 0, 10, 10),
                FontSize = smallFontSize,
                HorizontalOptions = LayoutOptions.Center,
                HorizontalTextAlignment = TextAlignment.Center,
                LineBreakMode = LineBreakMode.WordWrap,
                Text = AppResources.StrongerTheSignalCloserToTheReader,
                TextColor = Color.Black,
                VerticalOptions = LayoutOptions.Center,
                VerticalTextAlignment = TextAlignment.Center
            };
            signalGrid.Children.Add(signalCloserLabel, 0, 1);
            Grid.SetColumnSpan(signalCloserLabel, 3);

            var liveSignalLabel = new Label
            {
                Margin = new Thickness(0, -10, 0, 0),
                FontAttributes = FontAttributes.Bold,
                HorizontalOptions = LayoutOptions.Center,
                HorizontalTextAlignment = TextAlignment.Center,
                Style = regularLabelStyle,
                Text = AppResources.LiveBluetoothSignal,
                TextColor = Color.Black
            };
            signalGrid.Children.Add(liveSignalLabel, 0, 2);
            Grid.SetColumnSpan(liveSignalLabel, 3);

            var rssiBarGrid = new Grid
            {
                Margin = new Thickness(0),
                Padding = new Thickness(0),
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.CenterAndExpand
            };
            for (int i = 0; i < 10; i++)
            {
                rssiBarGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(15) });
            }
            rssiBarGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(40) });

            RSSIBarColor_10 = CreateRssiBar();
            rssiBarGrid.Children.Add(RSSIBarColor_10, 0, 0);
            RSSIBarColor_20 = CreateRssiBar();
            rssiBarGrid.Children.Add(RSSIBarColor_20, 1, 0);
            RSSIBarColor_30 = CreateRssiBar();
            rssiBarGrid.Children.Add(RSSIBarColor_30, 2, 0);
            RSSIBarColor_40 = CreateRssiBar();
            rssiBarGrid.Children.Add(RSSIBarColor_40, 3, 0);
            RSSIBarColor_50 = CreateRssiBar();
            rssiBarGrid.Children.Add(RSSIBarColor_50, 4, 0);
            RSSIBarColor_60 = CreateRssiBar();
            rssiBarGrid.Children.Add(RSSIBarColor_60, 5, 0);
            RSSIBarColor_70 = CreateRssiBar();
            rssiBarGrid.Children.Add(RSSIBarColor_70, 6, 0);
            RSSIBarColor_80 = CreateRssiBar();
            rssiBarGrid.Children.Add(RSSIBarColor_80, 7, 0);
            RSSIBarColor_90 = CreateRssiBar();
            rssiBarGrid.Children.Add(RSSIBarColor_90, 8, 0);
            RSSIBarColor_100 = CreateRssiBar();
            rssiBarGrid.Children.Add(RSSIBarColor_100, 9, 0);
            signalGrid.Children.Add(rssiBarGrid, 1, 3);

            var bluetoothImage = new Image
            {
                Margin = new Thickness(0, -8, 10, 0),
                Aspect = Aspect.AspectFill,
                HeightRequest = 80,
                HorizontalOptions = LayoutOptions.EndAndExpand,
                Source = "bluetooth_blue",
                VerticalOptions = LayoutOptions.CenterAndExpand,
                WidthRequest = 50
            };
            signalGrid.Children.Add(bluetoothImage, 0, 3);
            Grid.SetRowSpan(bluetoothImage, 2);

            RSSISlider = new Slider
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Maximum = 100,
                MaximumTrackColor = accentColor,
                Minimum = 0,
                MinimumTrackColor = Color.Red,
                ThumbColor = Color.Red
            };
            RSSISlider.ValueChanged += RSSISlider_ValueChanged;
            signalGrid.Children.Add(RSSISlider, 1, 4);

            mSliderLabel = new Label
            {
                BackgroundColor = Color.Transparent,
                FontSize = smallFontSize,
                TextColor = Color.Black,
                VerticalOptions = LayoutOptions.Center
            };
            signalGrid.Children.Add(mSliderLabel, 2, 4);

            distanceFrame.Content = signalGrid;
            distanceLayout.Children.Add(distanceFrame);
            distanceGrid.Children.Add(distanceLayout, 1, 0);
            mainGrid.Children.Add(distanceGrid, 0, 5);
            Grid.SetColumnSpan(distanceGrid, 3);

            // Apply to all doors
            var applyGrid = new Grid();
            applyGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
            applyGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            applyGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
            applyGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            applyGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            var applyInfoLabel = new Label
            {
                Margin = new Thickness(30, 0, 30, 10),
                FontSize = smallFontSize,
                HorizontalOptions = LayoutOptions.Center,
                HorizontalTextAlignment = TextAlignment.Center,
                LineBreakMode = LineBreakMode.WordWrap,
                Text = AppResources.YouWillBeAbleToUnlockTheDoor,
                TextColor = Color.Red,
                VerticalTextAlignment = TextAlignment.Center
            };
            applyGrid.Children.Add(applyInfoLabel, 0, 0);
            Grid.SetColumnSpan(applyInfoLabel, 3);

            mApplyAll = new Button
            {
                Margin = new Thickness(0, -4, 0, 0),
                Padding = new Thickness(10, 0, 10, 0),
                BackgroundColor = accentColor,
                CornerRadius = 10,
                FontAttributes = FontAttributes.Bold,
                Text = AppResources.ApplyToAllDoors,
                TextColor = Color.White
            };
            mApplyAll.Clicked += mApplyAll_Clicked;
            applyGrid.Children.Add(mApplyAll, 1, 1);

            mainGrid.Children.Add(applyGrid, 0, 6);
            Grid.SetColumnSpan(applyGrid, 3);

            var scrollView = new ScrollView { Content = mainGrid };
            Content = scrollView;
        }

        /// <summary>
        /// Fills in controls the caller already created, so the page fields keep references to the
        /// live controls. Each row is a horizontal image, radio button and label. All five rows get
        /// the same CheckedChanged handler and GroupName, so one handler serves every trigger.
        /// </summary>
        private void BuildUnlockingTrigger(StackLayout layout, TapGestureRecognizer tapGestureRecognizer, Image image, string imageSource,
            CustomRadioButton radioButton, Label label, string text, Style labelStyle, Color accentColor)
        {
            layout.Margin = new Thickness(0);
            layout.Orientation = StackOrientation.Horizontal;

            tapGestureRecognizer.NumberOfTapsRequired = 1;
            // The recognizer is attached to the whole row, so a tap on the image or label also
            // fires the trigger's Tapped handler.
            layout.GestureRecognizers.Add(tapGestureRecognizer);

            image.Margin = new Thickness(0);
            image.HeightRequest = 40;
            image.HorizontalOptions = LayoutOptions.Start;
            image.Source = imageSource;
            image.VerticalOptions = LayoutOptions.CenterAndExpand;
            image.WidthRequest = 40;
            layout.Children.Add(image);

            radioButton.Margin = new Thickness(0);
            radioButton.BackgroundColor = Color.Transparent;
            radioButton.CheckedChanged += RadioButton_CheckedChanged;
            radioButton.GroupName = "UnlockingTriggerGroup";
            radioButton.TextColor = accentColor;
            radioButton.VerticalOptions = LayoutOptions.Center;
            layout.Children.Add(radioButton);

            label.Margin = new Thickness(0, 2, 0, 0);
            label.Style = labelStyle;
            label.Text = text;
            label.TextColor = Color.Black;
            label.VerticalOptions = LayoutOptions.Center;
            layout.Children.Add(label);
        }

        /// <summary>
        /// Returns a new Frame on each call because one view can have only one parent, so each
        /// section needs its own.
        /// </summary>
        private static Frame CreateSectionFrame(Color backgroundColor)
        {
            return new Frame
            {
                Margin = new Thickness(12, 2, 12, 2),
                Padding = new Thickness(10, 0, 10, 0),
                BackgroundColor = backgroundColor,
                BorderColor = Color.WhiteSmoke,
                CornerRadius = 5,
                HasShadow = false,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.CenterAndExpand
            };
        }

        private static Button CreateRssiBar()
        {
            return new Button
            {
                Margin = new Thickness(2, 0),
                BackgroundColor = Color.LightGray,
                BorderColor = Color.Red,
                BorderWidth = 0,
                CornerRadius = 5,
                HeightRequest = 60,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.EndAndExpand,
                WidthRequest = 20
            };
        }

        /// <summary>
        /// Picks a margin by Device.RuntimePlatform. For example, the title grid gets (-28, 2, 0,
        /// 0) on iOS and (-60, -2, 0, 0) on Android.
        /// </summary>
        private static Thickness OnPlatformMargin(Thickness iOSMargin, Thickness androidMargin)
        {
            switch (Device.RuntimePlatform)
            {
                case Device.iOS:
                    return iOSMargin;
                case Device.Android:
                    return androidMargin;
                // Any other platform gets default(Thickness), which is zero on every side.
                default:
                    return default(Thickness);
            }
        }
    }
}
