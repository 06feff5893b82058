// Stand-in for the ZXing.Portable assembly name that the XAML names: forwards to ZXing's own types in the served ZXing.Net.
using System.Runtime.CompilerServices;

[assembly: TypeForwardedTo(typeof(ZXing.Common.EncodingOptions))]
[assembly: TypeForwardedTo(typeof(ZXing.BarcodeFormat))]
[assembly: TypeForwardedTo(typeof(ZXing.Result))]
