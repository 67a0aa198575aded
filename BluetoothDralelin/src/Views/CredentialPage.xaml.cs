/*
 * Shows the site items from App.Database in a list, refreshing each one whenever the page appears,
 * and pushes the about, registration, site or preference page from its buttons. Leaving by the
 * back control or Android back removes every stacked page except MainPage and this one, turns
 * background BLE scanning back on, then pops.
 */
using System;
using System.Linq;
using Bluetooth.Dralelin.Resources;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Bluetooth.Dralelin.Views
{
  [XamlCompilation(XamlCompilationOptions.Compile)]
  public partial class CredentialPage : ContentPage
  {
    public CredentialPage()
    {
      InitializeComponent();
    }

    async void mAbout_Clicked(object sender, EventArgs e)
    {
      await Navigation.PushAsync(new AboutPage());
    }


    async void Add_Clicked(object sender, EventArgs e)
    {
      await Navigation.PushAsync(new RegistrationTypePage());
    }

    protected override void OnAppearing()
    {
      base.OnAppearing();
      // Setting ItemsSource to null first makes the list rebind even when SiteItemList is the same
      // instance as before.
      mSitelistView.ItemsSource = null;
      mSitelistView.ItemsSource = App.Database.SiteItemList;

      if(App.Database.SiteItemList != null)
      {
        foreach(var item in App.Database.SiteItemList)
        {
          item.RefreshView();
        }
      }
    }

    async void mSiteImageButton_Clicked(System.Object sender, System.EventArgs e)
    {
      // The button's CommandParameter must hold a Database.SiteItem, or this cast throws.
      var SelectedItem = (Database.SiteItem) ((ImageButton)sender).CommandParameter;
      await Navigation.PushAsync(new SitePage(SelectedItem.GetMasterModuleSN()));
    }

    async void BackToMainPage()
    {
      // ルートページ、もしくは新規登録完了後のスタックが残らないように一旦消す
      // 新規登録完了画面はCredentialPageの真下にあるので知らない状態でも外側でスタックがある状態でもここでスタックの中身を順次チェック
      foreach(var item in Navigation.NavigationStack.ToList())
      {
        if(!(item is MainPage) && !(item is CredentialPage))
        {
          Navigation.RemovePage(item);
        }
      }
      DralelinBle.Instance.BackgroundScanningEnabled = true;
      // After the trimming, this pop lands on MainPage.
      await Navigation.PopAsync();
    }

    void Back_Clicked(System.Object sender, System.EventArgs e)
    {
      BackToMainPage();
    }

    // Androidでバックボタン押された時の処理
    protected override bool OnBackButtonPressed()
    {
      BackToMainPage();
      // Returning true suppresses the default back navigation, which BackToMainPage already
      // performs.
      return true;
    }

    void ContentPage_Appearing(System.Object sender, System.EventArgs e)
    {
      mCredentialLabel.Text = AppResources.MyCredentials;
      mAbout.Text = AppResources.About;
    }

    async void mConfigurationButton_Clicked(System.Object sender, System.EventArgs e)
    {
      await Navigation.PushAsync(new PreferencePage());
    }
  }
}
