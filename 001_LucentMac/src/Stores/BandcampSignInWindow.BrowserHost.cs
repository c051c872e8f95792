using Avalonia;
using Avalonia.Controls;
using Avalonia.Platform;
using Lucent.Library;
using Lucent.Mac.Interop;
using static Lucent.Mac.Interop.ObjC;
using static Lucent.Mac.Interop.WebKit;

namespace Lucent.Mac.Stores;

/// <summary>
/// Bandcamp's own sign-in, in a <c>WKWebView</c> of its own and with a persistent cookie store,
/// so the cookies that come out of it outlive the window and the app.
/// </summary>
public sealed partial class BandcampSignInWindow : Window
{
	/// <summary>Hosts the web view, which poses as Safari.</summary>
	private sealed partial class BrowserHost : NativeControlHost
	{
		private nint _webView;
		private nint _delegate;

		protected override IPlatformHandle CreateNativeControlCore(IPlatformHandle parent)
		{
			if (!OperatingSystem.IsMacOS()) return base.CreateNativeControlCore(parent);
			nint config = New("WKWebViewConfiguration");
			// The default data store is persistent, which is what lets the sign-in cookies survive
			// the window.
			SendVoid(config, "setWebsiteDataStore:", Send(Class("WKWebsiteDataStore"), "defaultDataStore"));
			// The User-Agent carries Safari's version, so the page treats the view as Safari.
			SendVoid(config, "setApplicationNameForUserAgent:", String("Version/17.6 Safari/605.1.15"));
			_webView = Send(Send(Class("WKWebView"), "alloc"), "initWithFrame:configuration:",
				new ObjC.CGRect { Width = Bounds.Width > 0 ? Bounds.Width : 520, Height = Bounds.Height > 0 ? Bounds.Height : 720 }, config);
			// The web view keeps its own copy of the configuration, so ours is released right
			// away.
			Release(config);
			// These are weak on the other side, so the window holds the delegate and lets go
			// of it on close; leaving them set lets a late navigation call into a dead object.
			_delegate = Send(Send(DelegateClass(), "alloc"), "init");
			SendVoid(_webView, "setNavigationDelegate:", _delegate);
			SendVoid(_webView, "setUIDelegate:", _delegate);

			nint url = Send(Class("NSURL"), "URLWithString:", String(SignInPage));
			nint request = Send(Class("NSURLRequest"), "requestWithURL:", url);
			Send(_webView, "loadRequest:", request);
			return new PlatformHandle(_webView, "NSView");
		}

		protected override void DestroyNativeControlCore(IPlatformHandle control)
		{
			if (!OperatingSystem.IsMacOS()) { base.DestroyNativeControlCore(control); return; }
			// Loading stops and both delegates are cleared before release, so no callback reaches
			// the delegate after it is freed.
			SendVoid(_webView, "stopLoading");
			SendVoid(_webView, "setNavigationDelegate:", IntPtr.Zero);
			SendVoid(_webView, "setUIDelegate:", IntPtr.Zero);
			Release(_webView);
			Release(_delegate);
			// The handles are zeroed so a second destroy sends to nil instead of to freed objects.
			_webView = IntPtr.Zero;
			_delegate = IntPtr.Zero;
		}
	}
}
