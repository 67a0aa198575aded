/*
 * Builds, in code, the list cell for one site: a rounded grey frame with a header row showing the
 * site's name and an icon button, and below it a nested list of that site's devices. Each visual
 * binds to a property of the cell's binding context, so the site item supplies its name,
 * visibility, heights and device collection. Button and inner-list events go to handlers on the
 * owning page held in root. Each device row is built by a DeviceItemTemplate that is given the
 * same root.
 */
using Xamarin.Forms;

namespace Bluetooth.Dralelin.Views
{
    public partial class MainPage : ContentPage
    {
        /// <summary>
        /// Only delegates to InitializeComponent.
        /// </summary>
        private void InitializeSiteItemTemplate()
        {
            this.InitializeComponent();
        }

        private sealed partial class SiteItemTemplate
        {
            internal object[] parentValues;
            /// <summary>
            /// Owning page whose handlers every built cell subscribes to; it must be assigned
            /// before LoadDataTemplate runs, because the method reads its handlers while wiring
            /// events.
            /// </summary>
            internal MainPage root;

            /// <summary>
            /// Used as the factory of a DataTemplate, so the list calls it once per cell it
            /// creates, and every call returns a fresh ViewCell with its own view tree.
            /// </summary>
            internal object LoadDataTemplate()
            {
                var viewCell = new ViewCell();

                var itemGrid = new Grid
                {
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    VerticalOptions = LayoutOptions.Start
                };
                // Binding IsVisible on the outermost grid lets the site item hide its whole row.
                itemGrid.SetBinding(VisualElement.IsVisibleProperty, "IsVisible");
                itemGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
                itemGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

                var siteFrame = new Frame
                {
                    Margin = new Thickness(2, 2, 2, 2),
                    Padding = new Thickness(2, 8, 2, 2),
                    BackgroundColor = Color.FromRgb(240, 240, 240),
                    BorderColor = Color.FromRgb(239, 239, 239),
                    CornerRadius = 10f,
                    HasShadow = false,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    MinimumHeightRequest = 100,
                    VerticalOptions = LayoutOptions.Start
                };
                Grid.SetRow(siteFrame, 0);
                Grid.SetColumn(siteFrame, 0);
                // The frame's requested height comes from the item's SiteItemViewHeight rather
                // than from measuring its content, so the item must keep that value in step with
                // its device list.
                siteFrame.SetBinding(VisualElement.HeightRequestProperty, "SiteItemViewHeight");

                var contentGrid = new Grid
                {
                    VerticalOptions = LayoutOptions.Start
                };
                contentGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
                contentGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                contentGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

                var headerGrid = new Grid();
                Grid.SetRow(headerGrid, 0);
                Grid.SetColumn(headerGrid, 0);
                // Four columns: 2-unit gutters at each edge, the name in star column 1 and the
                // button in auto column 2, so the button keeps its size and the name gets the
                // remaining width.
                headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2) });
                headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
                headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2) });
                headerGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

                var nameOuterStack = new StackLayout
                {
                    Margin = new Thickness(0, 4, 0, 0),
                    HorizontalOptions = LayoutOptions.StartAndExpand,
                    VerticalOptions = LayoutOptions.CenterAndExpand
                };
                Grid.SetRow(nameOuterStack, 0);
                Grid.SetColumn(nameOuterStack, 1);

                var nameInnerStack = new StackLayout
                {
                    HorizontalOptions = LayoutOptions.StartAndExpand,
                    Orientation = StackOrientation.Horizontal,
                    VerticalOptions = LayoutOptions.Center
                };

                var nameContentView = new ContentView
                {
                    VerticalOptions = LayoutOptions.FillAndExpand
                };

                // Bold medium label; tail truncation ends an overlong name with an ellipsis inside
                // its star column instead of pushing the button aside.
                var nameLabel = new Label
                {
                    Margin = new Thickness(20, 0, 0, 0),
                    FontAttributes = FontAttributes.Bold,
                    FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
                    LineBreakMode = LineBreakMode.TailTruncation,
                    TextColor = Color.Black,
                    VerticalOptions = LayoutOptions.Center,
                    VerticalTextAlignment = TextAlignment.Center
                };
                nameLabel.SetBinding(Label.TextProperty, "DisplayName");

                nameContentView.Content = nameLabel;
                nameInnerStack.Children.Add(nameContentView);
                nameOuterStack.Children.Add(nameInnerStack);
                headerGrid.Children.Add(nameOuterStack);

                var buttonOuterStack = new StackLayout
                {
                    BackgroundColor = Color.Transparent,
                    HorizontalOptions = LayoutOptions.EndAndExpand,
                    VerticalOptions = LayoutOptions.StartAndExpand
                };
                Grid.SetRow(buttonOuterStack, 0);
                Grid.SetColumn(buttonOuterStack, 2);

                var buttonInnerStack = new StackLayout
                {
                    HorizontalOptions = LayoutOptions.EndAndExpand,
                    Orientation = StackOrientation.Horizontal,
                    VerticalOptions = LayoutOptions.Center
                };

                var buttonContentView = new ContentView
                {
                    VerticalOptions = LayoutOptions.FillAndExpand
                };

                var eventImageButton = new ImageButton
                {
                    Margin = new Thickness(0, 4, 0, 0),
                    Aspect = Aspect.AspectFill,
                    BackgroundColor = Color.Transparent,
                    HeightRequest = 32,
                    HorizontalOptions = LayoutOptions.EndAndExpand,
                    Source = ImageSource.FromFile("list_blue.png"),
                    WidthRequest = 32
                };
                // Clicks from every site cell share this one page handler.
                eventImageButton.Clicked += root.mEventImageButton_Clicked;
                // Binding "." puts the whole site item into CommandParameter, so each button
                // carries the item it belongs to.
                eventImageButton.SetBinding(ImageButton.CommandParameterProperty, ".");

                buttonContentView.Content = eventImageButton;
                buttonInnerStack.Children.Add(buttonContentView);
                buttonOuterStack.Children.Add(buttonInnerStack);
                headerGrid.Children.Add(buttonOuterStack);
                contentGrid.Children.Add(headerGrid);

                // RecycleElement reuses device cells as rows scroll, uneven rows let device rows
                // differ in height, and selection and separators are turned off.
                var deviceListView = new ListView(ListViewCachingStrategy.RecycleElement)
                {
                    Margin = new Thickness(10, 4, 10, 0),
                    BackgroundColor = Color.FromRgb(240, 240, 240),
                    HasUnevenRows = true,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    SelectionMode = ListViewSelectionMode.None,
                    SeparatorVisibility = SeparatorVisibility.None,
                    VerticalOptions = LayoutOptions.Start
                };
                Grid.SetRow(deviceListView, 1);
                Grid.SetColumn(deviceListView, 0);
                // The nested list's height is likewise taken from the item's DeviceListViewHeight
                // instead of being measured.
                deviceListView.SetBinding(VisualElement.HeightRequestProperty, "DeviceListViewHeight");
                // Appearing and disappearing device rows are reported to page-level handlers,
                // which all site cells share.
                deviceListView.ItemAppearing += root.mBluetoothDeviceListView_ItemAppearing;
                deviceListView.ItemDisappearing += root.mBluetoothDeviceListView_ItemDisappearing;
                // ItemsSource binds to the site's DeviceViewModelList, so each site cell lists
                // only its own devices.
                deviceListView.SetBinding(ListView.ItemsSourceProperty, "DeviceViewModelList");

                // Each site cell gets its own DeviceItemTemplate, given the same root so device
                // rows can wire their events to the page.
                var deviceItemTemplate = new DeviceItemTemplate();
                deviceItemTemplate.root = root;
                // The method group is passed as the DataTemplate factory, so LoadDataTemplate runs
                // once for each device cell created.
                deviceListView.ItemTemplate = new DataTemplate(deviceItemTemplate.LoadDataTemplate);

                contentGrid.Children.Add(deviceListView);
                // The tree is assembled from the inside out: content grid into frame, frame into
                // item grid, item grid into the cell.
                siteFrame.Content = contentGrid;
                itemGrid.Children.Add(siteFrame);
                viewCell.View = itemGrid;
                return viewCell;
            }
        }
    }
}
