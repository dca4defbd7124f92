using Xamarin.Forms.Xaml;

// Every XAML file of the app is compiled and checked at build time.
[assembly: XamlCompilation(XamlCompilationOptions.Compile)]
