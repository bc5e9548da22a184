/*
 * Builds an intro page holding a swipeable SfRotator of bundled tutorial pictures, with the
 * navigation strip turned off. The picture set depends on whether the app runs in its MyLines mode
 * and on the device size. OnSizeAllocated then stretches the rotator to the page's height on every
 * resize.
 */
using System;

using Plugin.CurrentActivity;

using Xamarin.Forms;
using Syncfusion.SfRotator.XForms;
namespace Theatre
{
    public class FirstTimeStartPage : ContentPage
    {
        SfRotator    tutorRotator = null;
        AppData      ad               = AppData.Instance ;

    public FirstTimeStartPage()
    {
      Title = "Brief Intro";

      BuildPageLayout();
    }

    void BuildPageLayout()
        {
        StackLayout       stack = new StackLayout
                                { HorizontalOptions = LayoutOptions.FillAndExpand,
                                   VerticalOptions   = LayoutOptions.FillAndExpand };

        tutorRotator = new SfRotator
                             {   HorizontalOptions = LayoutOptions.FillAndExpand, 
                                 VerticalOptions = LayoutOptions.CenterAndExpand,
                                 NavigationStripMode = NavigationStripMode.None, 
                                 NavigationStripPosition = NavigationStripPosition.Bottom,
                                 };

            // Picks the set: MyLines mode gives 7 "ml" handset pictures. Otherwise the set is
            // "sp", with 20 "tab" pictures on a large tablet or 14 "hand" pictures on any other
            // device.
            int  picCount = 0;
            string  devClass = "" ;
            string  deviceType = "" ;
            if (ad.IsMyLines)
                {   
                  devClass = "ml";
                picCount = 7;
                deviceType = "hand";
                }
            else
                {
                devClass = "sp";
                if (ad.DeviceLevel == DeviceType.LargeTablet) 
                    { picCount = 20;
                    deviceType = "tab";
                    }
                else
                    { picCount = 14; 
                    deviceType = "hand";
                    }
                }
        for(int i = 1; i <= picCount; i++)
            {
            // For example, i = 3 on a large tablet outside MyLines gives "intro_sp_tab_3.png".
            // Each name must match an embedded resource, because FromResource loads it by that
            // exact name.
            string  fileName = "intro_"+devClass+"_"+deviceType+"_"+i.ToString()+".png";
            System.Console.WriteLine("Rotator:  [ " + fileName + " ]");
            Image img = new Image { Source = ImageSource.FromResource(fileName),
                                VerticalOptions = LayoutOptions.Center, 
                                HorizontalOptions = LayoutOptions.Center,
                                 Aspect=Aspect.AspectFit };

            SfRotatorItem item = new SfRotatorItem() {ItemContent = img };
            tutorRotator.DataSource.Add(item);
            }

        stack.Children.Add(tutorRotator) ;
        Content = stack;
        }

//////////////////////////////////////////////////
 protected override void OnSizeAllocated(double width, double height)
    {
        base.OnSizeAllocated(width, height);

        // tutorRotator is already built by the constructor, so it is set by the time sizes are
        // allocated.
        tutorRotator.HeightRequest = height;
        }
        }
    }
