/*
 * Builds, in code, the list cell used for each device row on the main page and keeps it in
 * dataTemplate. Each cell is a rounded card holding a pin icon, door and pairing name labels, a
 * partition label, a five-bar signal meter, and an open button that shares its slot with a busy
 * spinner. Every visual value is bound one-way to a property of the row's item. Taps on the card
 * and clicks on the button go to handlers on the page instance. InitializeDeviceItemTemplate must
 * run before any DeviceItemTemplate loader asks for content, because the loader reads dataTemplate
 * through its root page.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using Bluetooth.Dralelin.ViewModels;
using Bluetooth.Dralelin.Resources;
using Acr.UserDialogs;

namespace Bluetooth.Dralelin.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MainPage : ContentPage
    {
        /// <summary>
        /// Stays null until InitializeDeviceItemTemplate assigns it; the nested loader dereferences
        /// it on every call, so a loader used earlier throws a NullReferenceException.
        /// </summary>
        private DataTemplate dataTemplate;

        /// <summary>
        /// Only builds the template; it creates no cell itself. Each call replaces dataTemplate
        /// with a new template, while cells already created keep the controls they were built with.
        /// </summary>
        private void InitializeDeviceItemTemplate()
        {
            // The site item template is set up first, before dataTemplate is assigned, so both
            // templates are ready once this method returns.
            InitializeSiteItemTemplate();

            // The factory lambda runs again on each CreateContent call, so every cell gets its own
            // controls and its own handler subscriptions, while the handlers themselves are
            // instance methods shared by all cells of this page.
            this.dataTemplate = new DataTemplate(() =>
            {
                // The ViewCell is what the factory returns; everything below ends up inside its
                // View.
                var root = new ViewCell();
                var mainGrid = new Grid
                {
                    VerticalOptions = LayoutOptions.StartAndExpand,
                    ColumnDefinitions =
                    {
                        new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }
                    },
                    RowDefinitions =
                    {
                        new RowDefinition { Height = new GridLength(1, GridUnitType.Star) }
                    }
                };
                // Bound on the outermost grid so that one item property shows or hides the whole
                // card at once.
                mainGrid.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsVisible", BindingMode.OneWay));

                var frameContainer = new StackLayout
                {
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    VerticalOptions = LayoutOptions.StartAndExpand
                };
                // The recognizer sits on the container around the frame, so a tap anywhere on the
                // card reaches SingleTapGestureRecognizer_Tapped. The sender's BindingContext
                // there is the row item inherited from the cell.
                var tapGestureRecognizer = new TapGestureRecognizer { NumberOfTapsRequired = 1 };
                tapGestureRecognizer.Tapped += SingleTapGestureRecognizer_Tapped;
                frameContainer.GestureRecognizers.Add(tapGestureRecognizer);

                // A margin of 14 at the sides and 6 above and below leaves 12 units between two
                // stacked cards. The 8 of padding keeps the content off the rounded border.
                var frame = new Frame
                {
                    Margin = new Thickness(14, 6, 14, 6),
                    Padding = new Thickness(8, 8, 8, 8),
                    BackgroundColor = Color.FromRgb(252, 252, 252),
                    CornerRadius = 10,
                    HasShadow = false,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    VerticalOptions = LayoutOptions.StartAndExpand
                };
                // The border colour comes from InProcessColor, so the item can change the outline
                // without the template changing.
                frame.SetBinding(Frame.BorderColorProperty, new Binding("InProcessColor", BindingMode.OneWay));

                // Columns, left to right: pin (Auto), labels (4*), signal meter (1*), button or
                // spinner (Auto). The Auto columns are sized first and the rest is split 4:1, so
                // 250 units left over gives 200 for labels and 50 for the meter. The second row is
                // star-sized, and every child added below spans both rows.
                var frameGrid = new Grid
                {
                    ColumnDefinitions =
                    {
                        new ColumnDefinition { Width = new GridLength(1, GridUnitType.Auto) },
                        new ColumnDefinition { Width = new GridLength(4, GridUnitType.Star) },
                        new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                        new ColumnDefinition { Width = new GridLength(1, GridUnitType.Auto) }
                    },
                    RowDefinitions =
                    {
                        new RowDefinition { Height = new GridLength(1, GridUnitType.Auto) },
                        new RowDefinition { Height = new GridLength(1, GridUnitType.Star) }
                    }
                };

                // Fixed at 15 by 15; AspectFill fills that square and crops whatever does not fit
                // the ratio. The source comes from PinnedImage with the default binding mode.
                var pinnedImage = new Image
                {
                    Margin = new Thickness(-4, 0, 4, 0),
                    Aspect = Aspect.AspectFill,
                    BackgroundColor = Color.Transparent,
                    HeightRequest = 15,
                    HorizontalOptions = LayoutOptions.EndAndExpand,
                    WidthRequest = 15
                };
                pinnedImage.SetBinding(Image.SourceProperty, new Binding("PinnedImage"));

                // The outer stack centres the pin vertically in its column. The inner horizontal
                // stack pushes it to the end edge.
                var pinnedContainer = new StackLayout
                {
                    Margin = new Thickness(6, 2, 0, 0),
                    HorizontalOptions = LayoutOptions.EndAndExpand,
                    BackgroundColor = Color.Transparent,
                    VerticalOptions = LayoutOptions.CenterAndExpand,
                    Children =
                    {
                        new StackLayout
                        {
                            HorizontalOptions = LayoutOptions.EndAndExpand,
                            Orientation = StackOrientation.Horizontal,
                            VerticalOptions = LayoutOptions.Center,
                            Children =
                            {
                                new ContentView
                                {
                                    VerticalOptions = LayoutOptions.FillAndExpand,
                                    Content = pinnedImage
                                }
                            }
                        }
                    }
                };

                // Small named font. Text, colour and visibility all come from the item, and long
                // names are cut at the end with an ellipsis.
                var doorNameLabel = new Label
                {
                    Margin = new Thickness(2, 7, 0, 0),
                    FontAttributes = FontAttributes.None,
                    FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)),
                    LineBreakMode = LineBreakMode.TailTruncation,
                    VerticalOptions = LayoutOptions.Center
                };
                doorNameLabel.SetBinding(VisualElement.IsVisibleProperty, new Binding("DoorNameIsVisible", BindingMode.OneWay));
                doorNameLabel.SetBinding(Label.TextProperty, new Binding("DoorName", BindingMode.OneWay));
                doorNameLabel.SetBinding(Label.TextColorProperty, new Binding("DoorNameTextColor", BindingMode.OneWay));

                // The style is read from application resources when each cell is built, so the
                // RegularLabelStyle key must exist by then. The explicit bold and fixed blue
                // colour are local values and override matching setters in that style.
                var pairingNameLabel = new Label
                {
                    Margin = new Thickness(2, 7, 0, 0),
                    FontAttributes = FontAttributes.Bold,
                    LineBreakMode = LineBreakMode.TailTruncation,
                    Style = (Style)Application.Current.Resources["RegularLabelStyle"],
                    TextColor = Color.FromRgb(42, 128, 199),
                    VerticalOptions = LayoutOptions.Center
                };
                pairingNameLabel.SetBinding(VisualElement.IsVisibleProperty, new Binding("PairingNameIsVisible", BindingMode.OneWay));
                pairingNameLabel.SetBinding(Label.TextProperty, new Binding("PairingName", BindingMode.OneWay));

                // No top margin, unlike the two name labels, so it sits directly under them in the
                // second row of doorLabelGrid.
                var partitionNameLabel = new Label
                {
                    Margin = new Thickness(2, 0, 0, 0),
                    FontAttributes = FontAttributes.None,
                    FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)),
                    LineBreakMode = LineBreakMode.TailTruncation,
                    VerticalOptions = LayoutOptions.Center
                };
                partitionNameLabel.SetBinding(Label.TextProperty, new Binding("PartitionName", BindingMode.OneWay));
                partitionNameLabel.SetBinding(Label.TextColorProperty, new Binding("PartitionNameTextColor", BindingMode.OneWay));

                var partitionGrid = new Grid
                {
                    HorizontalOptions = LayoutOptions.Start,
                    VerticalOptions = LayoutOptions.Center,
                    ColumnDefinitions =
                    {
                        new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }
                    },
                    RowDefinitions =
                    {
                        new RowDefinition { Height = new GridLength(1, GridUnitType.Auto) }
                    }
                };
                // Visibility is bound on the wrapping grid rather than on the label, so hiding it
                // removes the whole second row's content.
                partitionGrid.SetBinding(VisualElement.IsVisibleProperty, new Binding("PartitionNameIsVisible", BindingMode.OneWay));
                partitionGrid.Children.Add(partitionNameLabel, 0, 0);

                // Row 0 holds the name labels and row 1 the partition grid; both rows are Auto, so
                // a hidden partition leaves only the name height.
                var doorLabelGrid = new Grid
                {
                    Margin = new Thickness(2, 0, 0, 0),
                    HorizontalOptions = LayoutOptions.Start,
                    VerticalOptions = LayoutOptions.Center,
                    ColumnDefinitions =
                    {
                        new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }
                    },
                    RowDefinitions =
                    {
                        new RowDefinition { Height = new GridLength(1, GridUnitType.Auto) },
                        new RowDefinition { Height = new GridLength(1, GridUnitType.Auto) }
                    }
                };
                doorLabelGrid.Children.Add(doorNameLabel, 0, 0);
                // The pairing label goes into the same cell as the door label, so the two overlap.
                // Which one the user sees depends entirely on DoorNameIsVisible and
                // PairingNameIsVisible.
                doorLabelGrid.Children.Add(pairingNameLabel, 0, 0);
                doorLabelGrid.Children.Add(partitionGrid, 0, 1);

                // One Auto column per bar. EndAndExpand plus the right margin of 8 pins the meter
                // to the end of its 1* column.
                var signalStrengthGrid = new Grid
                {
                    Margin = new Thickness(0, 0, 8, 0),
                    HorizontalOptions = LayoutOptions.EndAndExpand,
                    VerticalOptions = LayoutOptions.Center,
                    ColumnDefinitions =
                    {
                        new ColumnDefinition { Width = new GridLength(1, GridUnitType.Auto) },
                        new ColumnDefinition { Width = new GridLength(1, GridUnitType.Auto) },
                        new ColumnDefinition { Width = new GridLength(1, GridUnitType.Auto) },
                        new ColumnDefinition { Width = new GridLength(1, GridUnitType.Auto) },
                        new ColumnDefinition { Width = new GridLength(1, GridUnitType.Auto) },
                    },
                    RowDefinitions =
                    {
                        new RowDefinition { Height = new GridLength(1, GridUnitType.Auto) },
                    }
                };
                // One flag hides all five bars together; each bar only gets its own colour.
                signalStrengthGrid.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsVisibleSignalStrength", BindingMode.OneWay));

                // The bars are 6, 9, 12, 15 and 18 high, 3 units apart, and EndAndExpand lines up
                // their bottoms into a rising staircase. The -4 left margin on each bar pulls it
                // toward its neighbour.
                var rssiBar20 = new BoxView
                {
                    Margin = new Thickness(-4, 0, 0, 0),
                    HeightRequest = 6,
                    VerticalOptions = LayoutOptions.EndAndExpand,
                    WidthRequest = 5
                };
                rssiBar20.SetBinding(VisualElement.BackgroundColorProperty, new Binding("RSSIBarColor_20", BindingMode.OneWay));
                signalStrengthGrid.Children.Add(rssiBar20, 0, 0);

                var rssiBar40 = new BoxView
                {
                    Margin = new Thickness(-4, 0, 0, 0),
                    HeightRequest = 9,
                    VerticalOptions = LayoutOptions.EndAndExpand,
                    WidthRequest = 5
                };
                rssiBar40.SetBinding(VisualElement.BackgroundColorProperty, new Binding("RSSIBarColor_40", BindingMode.OneWay));
                signalStrengthGrid.Children.Add(rssiBar40, 1, 0);

                var rssiBar60 = new BoxView
                {
                    Margin = new Thickness(-4, 0, 0, 0),
                    HeightRequest = 12,
                    VerticalOptions = LayoutOptions.EndAndExpand,
                    WidthRequest = 5
                };
                rssiBar60.SetBinding(VisualElement.BackgroundColorProperty, new Binding("RSSIBarColor_60", BindingMode.OneWay));
                signalStrengthGrid.Children.Add(rssiBar60, 2, 0);

                var rssiBar80 = new BoxView
                {
                    Margin = new Thickness(-4, 0, 0, 0),
                    HeightRequest = 15,
                    VerticalOptions = LayoutOptions.EndAndExpand,
                    WidthRequest = 5
                };
                rssiBar80.SetBinding(VisualElement.BackgroundColorProperty, new Binding("RSSIBarColor_80", BindingMode.OneWay));
                signalStrengthGrid.Children.Add(rssiBar80, 3, 0);

                var rssiBar100 = new BoxView
                {
                    Margin = new Thickness(-4, 0, 0, 0),
                    HeightRequest = 18,
                    VerticalOptions = LayoutOptions.EndAndExpand,
                    WidthRequest = 5
                };
                rssiBar100.SetBinding(VisualElement.BackgroundColorProperty, new Binding("RSSIBarColor_100", BindingMode.OneWay));
                signalStrengthGrid.Children.Add(rssiBar100, 4, 0);

                // The slot is 40 wide and 60 high; AspectFit scales the bound image to fit inside
                // it without cropping.
                var openDoorButton = new ImageButton
                {
                    Margin = new Thickness(-4, 0, 4, 0),
                    Aspect = Aspect.AspectFit,
                    BackgroundColor = Color.Transparent,
                    HeightRequest = 60,
                    HorizontalOptions = LayoutOptions.EndAndExpand,
                    WidthRequest = 40
                };
                openDoorButton.Clicked += mOpenDoorButton_Clicked;
                // Binding to "." passes the whole row item as CommandParameter, so the Clicked
                // handler can see which row was pressed.
                openDoorButton.SetBinding(ImageButton.CommandParameterProperty, new Binding(".", BindingMode.OneWay));
                openDoorButton.SetBinding(VisualElement.IsVisibleProperty, new Binding("OpenButtonIsVisible", BindingMode.OneWay));
                // The button image comes from OpenButtonTypeImage, so one template can show
                // different open-button images for different items.
                openDoorButton.SetBinding(ImageButton.SourceProperty, new Binding("OpenButtonTypeImage", BindingMode.OneWay));

                // The -6 top and bottom margins let the tall button spread into the frame's 8-unit
                // padding, so the card does not have to grow to fit it.
                var fourthColumn = new StackLayout
                {
                    Margin = new Thickness(0, -6, -2, -6),
                    BackgroundColor = Color.Transparent,
                    HorizontalOptions = LayoutOptions.EndAndExpand,
                    VerticalOptions = LayoutOptions.StartAndExpand,
                    Children =
                    {
                        new StackLayout
                        {
                            HorizontalOptions = LayoutOptions.EndAndExpand,
                            Orientation = StackOrientation.Horizontal,
                            VerticalOptions = LayoutOptions.Center,
                            Children =
                            {
                                new ContentView
                                {
                                    VerticalOptions = LayoutOptions.FillAndExpand,
                                    Content = openDoorButton
                                }
                            }
                        }
                    }
                };

                // The spinner's margin depends on the platform: (0,2,16,0) on iOS, (0,4,12,0) on
                // Android, and zero on any other platform.
                var animation = new ActivityIndicator
                {
                    HeightRequest = 20,
                    Margin = Device.RuntimePlatform == Device.iOS
                        ? new Thickness(0, 2, 16, 0)
                        : Device.RuntimePlatform == Device.Android
                            ? new Thickness(0, 4, 12, 0)
                            : new Thickness(0),
                    HorizontalOptions = LayoutOptions.EndAndExpand,
                    VerticalOptions = LayoutOptions.Center,
                    WidthRequest = 20,
                    Color = Color.FromRgb(42, 128, 199)
                };
                // IsRunning and IsVisible are bound to the same flag, so the spinner is never left
                // visible while stopped, or running while hidden.
                animation.SetBinding(ActivityIndicator.IsRunningProperty, new Binding("ActivityButtonIsVisible", BindingMode.OneWay));
                animation.SetBinding(VisualElement.IsVisibleProperty, new Binding("ActivityButtonIsVisible", BindingMode.OneWay));

                // This Grid.Children.Add overload takes left, right, top and bottom, where right
                // and bottom are exclusive. Here the pin takes column 0 across rows 0 and 1.
                frameGrid.Children.Add(pinnedContainer, 0, 1, 0, 2);
                frameGrid.Children.Add(doorLabelGrid, 1, 2, 0, 2);
                frameGrid.Children.Add(signalStrengthGrid, 2, 3, 0, 2);
                frameGrid.Children.Add(fourthColumn, 3, 4, 0, 2);
                // The spinner takes the same column-3 cell as the open button. The
                // OpenButtonIsVisible and ActivityButtonIsVisible flags decide which one is shown.
                frameGrid.Children.Add(animation, 3, 4, 0, 2);

                frame.Content = frameGrid;
                frameContainer.Children.Add(frame);
                // Nesting, from the outside in: ViewCell, mainGrid, tap container, frame,
                // frameGrid.
                mainGrid.Children.Add(frameContainer, 0, 0);

                root.View = mainGrid;

                return root;
            });
        }

        /// <summary>
        /// The door list inside each site card asks this loader for its rows; every call creates
        /// a fresh door cell from the page's dataTemplate.
        /// </summary>
        private sealed class DeviceItemTemplate
        {
            /// <summary>
            /// Must point at a page whose InitializeDeviceItemTemplate has already run before
            /// LoadDataTemplate is called; nothing in this class assigns it.
            /// </summary>
            internal MainPage root;

            internal object LoadDataTemplate()
            {
                // Each call runs the factory lambda again and returns a new, separate ViewCell, so
                // no controls are shared between rows.
                return root.dataTemplate.CreateContent();
            }
        }
    }
}
