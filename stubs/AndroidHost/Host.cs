// Stands in for Android itself: it creates the app's MainActivity and drives its lifecycle as
// Android does, shows the phone's screen as text and takes a user's input, one command a line.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using Acr.UserDialogs;
using Android.Content;
using Bluetooth.Dralelin.Droid;
using Plugin.BLE;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Simulation;
using Plugin.Fingerprint;
using Plugin.NFC;
using Plugin.SpeechRecognition;
using Rg.Plugins.Popup.Services;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

namespace AndroidHost
{
    public class Host
    {
        private readonly Android.App.Instrumentation mAndroid = new Android.App.Instrumentation();
        private MainActivity mActivity;
        private SimulatedReaders mReaders;
        private readonly List<KeyValuePair<string, Element>> mTargets = new List<KeyValuePair<string, Element>>();
        private readonly Dictionary<object, Cell> mCells = new Dictionary<object, Cell>();

        // What the phone's services printed (a browser opened, an e-mail composed...), shown with the next screen.
        private static readonly StringWriter mPrinted = new StringWriter();
        private static readonly TextWriter mPrinter = TextWriter.Synchronized(mPrinted);

        private static SimulatedUserDialogs Dialogs
        {
            get { return (SimulatedUserDialogs)UserDialogs.Instance; }
        }

        public static int Main(string[] aArgs)
        {
            string lData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BluetoothDralelin");
            string lReaders = null, lIntent = null;
            for (int i = 0; i + 1 < aArgs.Length; i += 2)
            {
                if (aArgs[i] == "--data") lData = aArgs[i + 1];
                else if (aArgs[i] == "--readers") lReaders = aArgs[i + 1];
                else if (aArgs[i] == "--intent") lIntent = aArgs[i + 1];
            }

            TextWriter lScreen = Console.Out;
            Host lHost = new Host();
            lScreen.WriteLine(lHost.Start(lData, lReaders, lIntent));
            string lLine;
            while ((lLine = Console.ReadLine()) != null)
            {
                lScreen.WriteLine(lHost.Run(lLine));
                if (lLine.Trim() == "quit")
                    break;
            }
            return 0;
        }

        // Android's part at launch: the activity is created with its Intent, then started and resumed.
        public string Start(string aDataFolder, string aReadersFile = null, string aIntentUrl = null)
        {
            Directory.CreateDirectory(aDataFolder);
            Console.SetOut(mPrinter);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.GetFullPath(aDataFolder));
            mReaders = new SimulatedReaders(aReadersFile);

            MainThread.Run(() =>
            {
                mActivity = new MainActivity();
                if (aIntentUrl != null)
                    mActivity.Intent = new Intent(Intent.ActionView, Android.Net.Uri.Parse(aIntentUrl));
                mAndroid.CallActivityOnCreate(mActivity, null);
                mAndroid.CallActivityOnStart(mActivity);
                mAndroid.CallActivityOnResume(mActivity);
            });
            return Settle();
        }

        public string Run(string aLine)
        {
            string[] lWords = aLine.Trim().Split(new[] { ' ' }, 2);
            string lVerb = lWords[0];
            string lRest = lWords.Length > 1 ? lWords[1].Trim() : "";
            string lNote = null;
            try
            {
                lNote = Do(lVerb, lRest);
            }
            catch (Exception lException)
            {
                lNote = "error: " + lException.Message;
            }
            if (lVerb == "quit")
                return lNote ?? "";
            return (lNote != null ? lNote + "\n" : "") + Settle();
        }

        private string Do(string aVerb, string aRest)
        {
            string[] lArgs = aRest.Split(new[] { ' ' }, 2);
            switch (aVerb)
            {
                case "":
                case "screen":
                    return null;
                case "tap":
                    OnMain(() => Tap(Find(aRest)));
                    return null;
                case "type":
                    OnMain(() =>
                    {
                        Element lEntry = Find(lArgs[0]);
                        string lText = lArgs.Length > 1 ? lArgs[1] : "";
                        if (lEntry is InputView lInput) lInput.Text = lText;
                        else if (lEntry is SearchBar lSearch) lSearch.Text = lText;
                        if (lEntry is Entry lE) lE.SendCompleted();
                        if (lEntry is SearchBar lS) lS.OnSearchButtonPressed();
                    });
                    return null;
                case "pick":
                    OnMain(() =>
                    {
                        Picker lPicker = (Picker)Find(lArgs[0]);
                        lPicker.SelectedIndex = lPicker.Items.IndexOf(lArgs[1]) >= 0 ? lPicker.Items.IndexOf(lArgs[1])
                            : Items(lPicker).FindIndex(i => lPicker.ItemDisplayBinding == null ? i?.ToString() == lArgs[1] : Display(lPicker, i) == lArgs[1]);
                    });
                    return null;
                case "check":
                    OnMain(() =>
                    {
                        Element lBox = Find(lArgs[0]);
                        bool lOn = lArgs.Length > 1 && lArgs[1] == "on";
                        if (lBox is CheckBox lCheck) lCheck.IsChecked = lOn;
                        else if (lBox is Switch lSwitch) lSwitch.IsToggled = lOn;
                        else if (lBox is RadioButton lRadio) lRadio.IsChecked = lOn;
                    });
                    return null;
                case "slide":
                    OnMain(() => ((Slider)Find(lArgs[0])).Value = double.Parse(lArgs[1], System.Globalization.CultureInfo.InvariantCulture));
                    return null;
                case "back":
                    OnMain(() =>
                    {
                        if (PopupNavigation.Instance.PopupStack.Count > 0)
                            PopupNavigation.Instance.PopupStack.Last().SendBackButtonPressed();
                        else
                            Application.Current.MainPage.SendBackButtonPressed();
                    });
                    return null;
                case "answer":
                    return Dialogs.Answer(aRest) ? null : "(no dialog has that button)";
                case "intent":
                    OnMain(() => mAndroid.CallActivityOnNewIntent(mActivity, new Intent(Intent.ActionView, Android.Net.Uri.Parse(aRest))));
                    return null;
                case "nfc":
                    bool lRead = false;
                    OnMain(() => lRead = CrossNFC.Present(aRest));
                    return lRead ? null : "(no app is listening for NFC)";
                case "say":
                    bool lHeard = false;
                    OnMain(() => lHeard = CrossSpeechRecognition.Hear(aRest));
                    return lHeard ? null : "(nothing is listening)";
                case "finger":
                    // "finger off|on": the phone has no biometrics (or has them again).
                    if (aRest == "off" || aRest == "on")
                    {
                        ((Plugin.Fingerprint.SimulatedFingerprint)CrossFingerprint.Current).IsAvailable = aRest == "on";
                        return null;
                    }
                    return ((Plugin.Fingerprint.SimulatedFingerprint)CrossFingerprint.Current).Answer(aRest == "ok") ? null : "(no fingerprint is asked)";
                case "sleep":
                    OnMain(() => { mAndroid.CallActivityOnPause(mActivity); mAndroid.CallActivityOnStop(mActivity); });
                    return null;
                case "resume":
                    OnMain(() => { mAndroid.CallActivityOnRestart(mActivity); mAndroid.CallActivityOnStart(mActivity); mAndroid.CallActivityOnResume(mActivity); });
                    return null;
                case "bluetooth":
                    // Android reports the Bluetooth state on the main thread (a broadcast receiver).
                    OnMain(() => ((SimulatedBluetoothLE)CrossBluetoothLE.Current).State = aRest == "on" ? BluetoothState.On : BluetoothState.Off);
                    return null;
                case "location":
                    OnMain(() => ((SimulatedBluetoothLE)CrossBluetoothLE.Current).LocationEnabled = aRest == "on");
                    return null;
                case "drag":
                    string[] lEnds = aRest.Contains(" onto ") ? aRest.Split(new[] { " onto " }, 2, StringSplitOptions.None) : lArgs;
                    OnMain(() => Drag(Find(lEnds[0]), Find(lEnds[1])));
                    return null;
                case "near":
                    mReaders.Near(lArgs[0], int.Parse(lArgs[1]));
                    return null;
                case "away":
                    mReaders.Away(aRest);
                    return null;
                case "wait":
                    Thread.Sleep(TimeSpan.FromSeconds(double.Parse(aRest, System.Globalization.CultureInfo.InvariantCulture)));
                    return null;
                case "quit":
                    OnMain(() => { mAndroid.CallActivityOnPause(mActivity); mAndroid.CallActivityOnStop(mActivity); mAndroid.CallActivityOnDestroy(mActivity); });
                    return "bye";
                default:
                    return "unknown command: " + aVerb;
            }
        }

        private static void OnMain(Action aAction)
        {
            MainThread.Run(aAction);
        }

        // Lets what the input started run on (timers, awaits, navigation) before the screen is read.
        // The screen is read once it has stayed the same for a moment (at most a few seconds).
        private string Settle()
        {
            string lScreen = null, lBefore;
            int lTries = 0;
            do
            {
                lBefore = lScreen;
                Thread.Sleep(250);
                MainThread.Run(() => lScreen = Screen());
            }
            while (lScreen != lBefore && ++lTries < 12);
            lock (mPrinter)
            {
                string lPrinted = mPrinted.ToString();
                mPrinted.GetStringBuilder().Clear();
                return lPrinted + lScreen;
            }
        }

        // ---- the screen ----

        public string Screen()
        {
            mTargets.Clear();
            StringBuilder lText = new StringBuilder();
            Page lPage = CurrentPage();
            if (lPage != null)
                Show(lPage, lText, 0);
            foreach (Page lPopup in PopupNavigation.Instance.PopupStack)
            {
                lText.AppendLine("-- popup --");
                Show(lPopup, lText, 0);
            }
            if (Dialogs.LoadingText != null)
                lText.AppendLine("-- loading: " + Dialogs.LoadingText + (Dialogs.LoadingCancelText != null ? " [" + Dialogs.LoadingCancelText + "]" : "") + " --");
            if (Dialogs.OpenDialog is SimulatedUserDialogs.Dialog lDialog)
                lText.AppendLine("-- dialog: " + lDialog.Title + " --").AppendLine(lDialog.Message).AppendLine("[" + string.Join("] [", lDialog.Buttons) + "]");
            return lText.ToString().TrimEnd();
        }

        private static Page CurrentPage()
        {
            Page lPage = Application.Current?.MainPage;
            if (lPage == null)
                return null;
            if (lPage.Navigation.ModalStack.Count > 0)
                lPage = lPage.Navigation.ModalStack.Last();
            while (true)
            {
                if (lPage is NavigationPage lNav && lNav.CurrentPage != null) lPage = lNav.CurrentPage;
                else if (lPage is MultiPage<Page> lMulti && lMulti.CurrentPage != null) lPage = lMulti.CurrentPage;
                else if (lPage is FlyoutPage lFlyout) lPage = lFlyout.Detail;
                else return lPage;
            }
        }

        private void Show(Element aElement, StringBuilder aText, int aDepth, Dictionary<object, string> aNames = null)
        {
            if (aElement is VisualElement lVisual && !lVisual.IsVisible)
                return;
            if (aElement is Page lPageElement)
                aNames = NamesOf(lPageElement, aNames);

            string lName = aNames != null && aNames.TryGetValue(aElement, out string n) ? n : null;
            string lLine = Describe(aElement);
            if (lLine != null)
            {
                bool lTappable = aElement is Button || aElement is ImageButton
                    || (aElement is View lView && lView.GestureRecognizers.OfType<TapGestureRecognizer>().Any());
                aText.Append(' ', aDepth * 2);
                if (lName != null) aText.Append(lName).Append(": ");
                aText.Append(lLine);
                if (lTappable) aText.Append(" [tap]");
                aText.AppendLine();
                mTargets.Add(new KeyValuePair<string, Element>(lName ?? "", aElement));
                mTargets.Add(new KeyValuePair<string, Element>(Text(aElement) ?? "", aElement));
            }
            // The page's navigation bar, as the phone draws it above the page.
            if (aElement is Page lBarPage && NavigationPage.GetHasNavigationBar(lBarPage) && NavigationPage.GetTitleView(lBarPage) is View lTitleView)
                Show(lTitleView, aText, aDepth + 1, aNames);

            if (aElement is ListView lList)
            {
                int lIndex = 0;
                foreach (object lItem in Flatten(lList.ItemsSource, lList.IsGroupingEnabled))
                {
                    Cell lCell = CellFor(lItem, lList.ItemTemplate, lList);
                    aText.Append(' ', aDepth * 2 + 2).AppendLine("- item " + (lIndex + 1) + (lList.SelectedItem == lItem ? " (selected)" : "") + " [tap]"
                        + string.Concat(lCell.ContextActions.Select(m => " [hold: " + m.Text + "]")));
                    mTargets.Add(new KeyValuePair<string, Element>("item " + (lIndex + 1) + " of " + (lName ?? "list"), lCell));
                    // A row's context actions (a long press shows them), tapped by their text.
                    foreach (MenuItem lAction in lCell.ContextActions)
                        mTargets.Add(new KeyValuePair<string, Element>(lAction.Text ?? "", lAction));
                    if (lCell is ViewCell lViewCell) Show(lViewCell.View, aText, aDepth + 2, aNames);
                    else if (lCell is TextCell lTextCell)
                    {
                        aText.Append(' ', aDepth * 2 + 4).AppendLine(lTextCell.Text + " " + lTextCell.Detail);
                        mTargets.Add(new KeyValuePair<string, Element>(lTextCell.Text ?? "", lCell));
                    }
                    lIndex++;
                }
                return;
            }
            if (aElement is ItemsView lItems && !(aElement is ListView))
            {
                foreach (object lItem in Flatten(lItems.ItemsSource, false))
                {
                    Cell lCell = CellFor(lItem, lItems.ItemTemplate, lItems);
                    if (lCell is ViewCell lViewCell) Show(lViewCell.View, aText, aDepth + 1, aNames);
                }
                return;
            }
            // A row of plain boxes (a signal gauge) on one line: '#' for a box drawn dark, '-' for one drawn light.
            if (aElement is Layout<View> lBoxes && lBoxes.Children.Count > 0 && lBoxes.Children.All(c => c is BoxView))
            {
                aText.Append(' ', aDepth * 2).AppendLine("bars " + string.Concat(lBoxes.Children.Select(c => !c.BackgroundColor.IsDefault && c.BackgroundColor.Luminosity < 0.9 ? '#' : '-')));
                return;
            }
            foreach (Element lChild in ((IElementController)aElement).LogicalChildren)
                Show(lChild, aText, aDepth + (lLine != null ? 1 : 0), aNames);
        }

        // The page's named views: its x:Name fields, or the fields its code fills.
        private static Dictionary<object, string> NamesOf(Page aPage, Dictionary<object, string> aOuter)
        {
            Dictionary<object, string> lNames = aOuter != null ? new Dictionary<object, string>(aOuter) : new Dictionary<object, string>();
            for (Type lType = aPage.GetType(); lType != null && lType.Assembly != typeof(Page).Assembly; lType = lType.BaseType)
                foreach (FieldInfo lField in lType.GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly))
                    if (typeof(Element).IsAssignableFrom(lField.FieldType) && lField.GetValue(aPage) is Element lElement && !lNames.ContainsKey(lElement))
                        lNames[lElement] = lField.Name;
            return lNames;
        }

        private static IEnumerable<object> Flatten(IEnumerable aSource, bool aGrouped)
        {
            if (aSource == null)
                yield break;
            foreach (object lItem in aSource.Cast<object>().ToList())
            {
                if (aGrouped && lItem is IEnumerable lGroup)
                    foreach (object lInner in lGroup.Cast<object>().ToList())
                        yield return lInner;
                else
                    yield return lItem;
            }
        }

        // A realized row, kept for as long as its item is shown, as a phone's list keeps its cells.
        private Cell CellFor(object aItem, DataTemplate aTemplate, Element aList)
        {
            if (mCells.TryGetValue(aItem, out Cell lCell))
                return lCell;
            DataTemplate lTemplate = aTemplate is DataTemplateSelector lSelector ? lSelector.SelectTemplate(aItem, aList) : aTemplate;
            object lContent = lTemplate?.CreateContent();
            lCell = lContent as Cell ?? new ViewCell { View = lContent as View ?? new Label { Text = aItem?.ToString() } };
            lCell.BindingContext = aItem;
            lCell.Parent = aList;
            mCells[aItem] = lCell;
            return lCell;
        }

        private static string Describe(Element aElement)
        {
            switch (aElement)
            {
                case Page lPage:
                    return "== " + (lPage.Title ?? "") + " (" + lPage.GetType().Name + ") ==";
                case Label lLabel:
                    return string.IsNullOrEmpty(Text(lLabel)) ? null : "\"" + Text(lLabel) + "\"" + (lLabel.TextColor == Color.LightGray ? " (greyed)" : "");
                case Entry lEntry:
                    return "entry \"" + (lEntry.IsPassword && !string.IsNullOrEmpty(lEntry.Text) ? new string('*', lEntry.Text.Length) : lEntry.Text) + "\"" + (string.IsNullOrEmpty(lEntry.Placeholder) ? "" : " (" + lEntry.Placeholder + ")");
                case Editor lEditor:
                    return "editor \"" + lEditor.Text + "\"" + (string.IsNullOrEmpty(lEditor.Placeholder) ? "" : " (" + lEditor.Placeholder + ")");
                case SearchBar lSearch:
                    return "search \"" + lSearch.Text + "\"" + (string.IsNullOrEmpty(lSearch.Placeholder) ? "" : " (" + lSearch.Placeholder + ")");
                case Button lButton:
                    return "button \"" + lButton.Text + "\"" + (lButton.ImageSource is FileImageSource lFile && !string.IsNullOrEmpty(lFile.File) ? " [" + lFile.File + "]" : "") + (lButton.IsEnabled ? "" : " (disabled)")
                        + (lButton.BorderWidth > 0 ? " (border " + lButton.BorderColor.ToHex() + ")" : "");
                case ImageButton lImageButton:
                    return "button [" + (lImageButton.Source as FileImageSource)?.File + "]" + (lImageButton.IsEnabled ? "" : " (disabled)");
                case Image lImage:
                    return lImage.Source is FileImageSource lSource ? "[" + lSource.File + "]" + (lImage.Opacity < 1 ? " (greyed)" : "") : null;
                case CheckBox lCheck:
                    return "check " + (lCheck.IsChecked ? "on" : "off");
                case Switch lSwitch:
                    return "switch " + (lSwitch.IsToggled ? "on" : "off");
                case RadioButton lRadio:
                    return "radio \"" + lRadio.Content + "\" " + (lRadio.IsChecked ? "on" : "off") + (lRadio.IsEnabled ? "" : " (disabled)");
                case Slider lSlider:
                    return "slider " + lSlider.Value.ToString(System.Globalization.CultureInfo.InvariantCulture) + " of " + lSlider.Minimum + ".." + lSlider.Maximum;
                case ProgressBar lProgress:
                    return "bar " + Math.Round(lProgress.Progress * 100) + "%";
                case ActivityIndicator lSpinner:
                    return lSpinner.IsRunning ? "(spinner)" : null;
                case Picker lPicker:
                    return "picker [" + string.Join(" | ", Items(lPicker).Select(i => Display(lPicker, i))) + "] = " + (lPicker.SelectedIndex >= 0 ? Display(lPicker, Items(lPicker)[lPicker.SelectedIndex]) : "(none)");
                default:
                    return aElement is View lView && lView.GestureRecognizers.OfType<TapGestureRecognizer>().Any() ? "(" + aElement.GetType().Name + ")" : null;
            }
        }

        private static List<object> Items(Picker aPicker)
        {
            return aPicker.ItemsSource != null ? aPicker.ItemsSource.Cast<object>().ToList() : aPicker.Items.Cast<object>().ToList();
        }

        private static string Display(Picker aPicker, object aItem)
        {
            if (aPicker.ItemDisplayBinding is Binding lBinding && aItem != null)
                return aItem.GetType().GetProperty(lBinding.Path)?.GetValue(aItem)?.ToString();
            return aItem?.ToString();
        }

        private static string Text(Element aElement)
        {
            switch (aElement)
            {
                case Label lLabel:
                    return lLabel.FormattedText != null ? string.Concat(lLabel.FormattedText.Spans.Select(s => s.Text)) : lLabel.Text;
                case Button lButton:
                    return lButton.Text;
                case ImageButton lImageButton:
                    return (lImageButton.Source as FileImageSource)?.File;
                case Image lImage:
                    return (lImage.Source as FileImageSource)?.File;
                case InputView lInput:
                    return lInput.Text;
                case RadioButton lRadio:
                    return lRadio.Content?.ToString();
                default:
                    return null;
            }
        }

        // ---- input ----

        // A view by its name or its text, as shown on the last screen; "name 2" is the second one.
        private Element Find(string aWhat)
        {
            Screen();
            int lNumber = 1;
            string[] lParts = aWhat.Split(' ');
            if (lParts.Length > 1 && int.TryParse(lParts.Last(), out int lGiven) && !mTargets.Any(t => t.Key == aWhat))
            {
                lNumber = lGiven;
                aWhat = string.Join(" ", lParts.Take(lParts.Length - 1));
            }
            List<Element> lFound = mTargets.Where(t => t.Key == aWhat).Select(t => t.Value).Distinct().ToList();
            if (lFound.Count == 0)
                lFound = mTargets.Where(t => t.Key.IndexOf(aWhat, StringComparison.OrdinalIgnoreCase) >= 0).Select(t => t.Value).Distinct().ToList();
            if (lFound.Count < lNumber)
                throw new InvalidOperationException("nothing on the screen is called " + aWhat);
            return lFound[lNumber - 1];
        }

        // A long press that lifts a view and its release over another, as the phone's drag and drop does.
        private static void Drag(Element aFrom, Element aTo)
        {
            DragGestureRecognizer lDrag = Recognizer<DragGestureRecognizer>(aFrom, out View lSource);
            DropGestureRecognizer lDrop = Recognizer<DropGestureRecognizer>(aTo, out _);
            if (lDrag == null || !lDrag.CanDrag)
                throw new InvalidOperationException("that cannot be dragged");
            // Only DragStarting, Drop and DropCompleted are sent. The target gets no DragOver or
            // DragLeave, unlike a real drag in Xamarin.Forms, which raises DragOver while the
            // lifted view is held over a drop target.
            DragStartingEventArgs lStart = lDrag.SendDragStarting(lSource);
            if (lStart.Cancel)
                return;
            if (lDrop != null && lDrop.AllowDrop)
                lDrop.SendDrop(new DropEventArgs(lStart.Data.View));
            lDrag.SendDropCompleted(new DropCompletedEventArgs());
        }

        private static T Recognizer<T>(Element aElement, out View aView) where T : class, IGestureRecognizer
        {
            for (aView = null; aElement != null; aElement = aElement.Parent)
                if (aElement is View lView && lView.GestureRecognizers.OfType<T>().FirstOrDefault() is T lRecognizer)
                {
                    aView = lView;
                    return lRecognizer;
                }
            return null;
        }

        private void Tap(Element aElement)
        {
            if (aElement is Button lButton) { lButton.SendClicked(); return; }
            if (aElement is ImageButton lImageButton) { lImageButton.SendClicked(); return; }
            if (aElement is MenuItem lMenuItem) { ((IMenuItemController)lMenuItem).Activate(); return; }
            if (aElement is Cell lCell)
            {
                if (lCell.Parent is ListView lList)
                {
                    List<object> lItems = Flatten(lList.ItemsSource, lList.IsGroupingEnabled).ToList();
                    lList.NotifyRowTapped(lItems.IndexOf(lCell.BindingContext), lCell);
                }
                else if (lCell.Parent is SelectableItemsView lSelectable)
                    lSelectable.SelectedItem = lCell.BindingContext;
                return;
            }
            for (Element lElement = aElement; lElement != null; lElement = lElement.Parent)
            {
                if (lElement is View lView && lView.GestureRecognizers.OfType<TapGestureRecognizer>().FirstOrDefault() is TapGestureRecognizer lTap)
                {
                    lTap.SendTapped(lView);
                    return;
                }
                if (lElement is Cell lParentCell)
                {
                    Tap(lParentCell);
                    return;
                }
            }
            throw new InvalidOperationException("that cannot be tapped");
        }
    }
}
