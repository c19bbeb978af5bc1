/*
 * Stand-in for a browser engine (no renderer is rebuilt here): the real mono-webkit engine is not
 * available on this system, so with MONO_BROWSER_ENGINE=webkit Mono's WinForms WebBrowser loads this
 * instead. Every navigation first raises LoadStarted, which WebBrowser turns into its Navigating
 * event; when no handler cancels it, the page loads at once: an empty document, or the text of a
 * file: URL. HtmlDocument.Write appends to the document, whose HTML is read back through
 * DocumentElement.OuterHTML (WebBrowser.DocumentText) and Body.InnerHTML/InnerText, and whose text,
 * tags stripped, is drawn plainly in the control. There is no layout, script or history.
 */
using System;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using Mono.WebBrowser;
using Mono.WebBrowser.DOM;
using F = System.Windows.Forms;
#pragma warning disable 67

namespace Mono.WebKit
{
	public class WebBrowser : IWebBrowser, INavigation
	{
		readonly Doc doc = new Doc ();
		F.Control owner;
		F.WebBrowserNavigatingEventArgs last;

		public bool Load (IntPtr handle, int width, int height)
		{
			owner = F.Control.FromHandle (handle);
			// WebBrowser does not pass Cancel back to the engine: keep the args its handlers share.
			if (owner is F.WebBrowser wb)
				wb.Navigating += (s, e) => last = last ?? e;
			if (owner != null)
				owner.Paint += (s, e) => F.TextRenderer.DrawText (e.Graphics, doc.Text, owner.Font,
					owner.ClientRectangle, Color.Black, F.TextFormatFlags.WordBreak);
			doc.Changed = () => owner?.Invalidate ();
			return Initialized = true;
		}

		public void Go (string url, LoadFlags flags)
		{
			var outer = last;
			last = null;
			var a = new LoadStartedEventArgs (url, null);
			LoadStarted?.Invoke (this, a);
			bool cancel = a.Cancel || last?.Cancel == true;
			last = outer;
			if (cancel) {
				if (doc.Url != null) // keep the page shown: WebBrowser has dropped its Document
					LoadFinished?.Invoke (this, new LoadFinishedEventArgs (doc.Url));
				return;
			}
			var u = new Uri (url);
			doc.Url = url;
			doc.Html = u.IsFile && File.Exists (u.LocalPath) ? File.ReadAllText (u.LocalPath) : "";
			LoadCommited?.Invoke (this, new LoadCommitedEventArgs (url));
			LoadFinished?.Invoke (this, new LoadFinishedEventArgs (url));
		}

		public void Go (string url) => Go (url, LoadFlags.None);
		public IDocument Document => doc;
		public bool Initialized { get; private set; }
		public INavigation Navigation => this;
		public bool Offline { get; set; }
		public IWindow Window => null;
		public void Activate () { }
		public void Deactivate () { }
		public void ExecuteScript (string script) { }
		public void FocusIn (FocusOption focus) { }
		public void FocusOut () { }
		public void Render (byte [] data) { }
		public void Render (string html) { }
		public void Render (string html, string uri, string contentType) { }
		public void Resize (int width, int height) { }
		public void Shutdown () { }
		public bool Back () => false;
		public bool Forward () => false;
		public void Go (int index) { }
		public void Go (int index, bool relative) { }
		public void Home () { }
		public void Reload () { }
		public void Reload (ReloadOption option) { }
		public void Stop () { }
		public bool CanGoBack => false;
		public bool CanGoForward => false;
		public int HistoryCount => 0;
		public event AlertEventHandler Alert;
		public event ContextMenuEventHandler ContextMenuShown;
		public event CreateNewWindowEventHandler CreateNewWindow;
		public event EventHandler Focus;
		public event NodeEventHandler KeyDown, KeyPress, KeyUp, MouseClick, MouseDoubleClick, MouseDown,
			MouseEnter, MouseLeave, MouseMove, MouseUp;
		public event LoadCommitedEventHandler LoadCommited;
		public event LoadFinishedEventHandler LoadFinished;
		public event LoadStartedEventHandler LoadStarted;
		public event NavigationRequestedEventHandler NavigationRequested;
		public event ProgressChangedEventHandler ProgressChanged;
		public event SecurityChangedEventHandler SecurityChanged;
		public event StatusChangedEventHandler StatusChanged;
	}

	public class Node : INode
	{
		/// <summary>
		/// AppendChild, InsertBefore, RemoveChild and ReplaceChild change nothing and give null in
		/// this stub, whereas a DOM node inserts or removes the child and returns it; the tree
		/// accessors such as ChildNodes, FirstChild and Parent likewise give null even when the
		/// document holds markup.
		/// </summary>
		public INode AppendChild (INode child) => null;
		public void AttachEventHandler (string eventName, Delegate handler) { }
		public void AttachEventHandler (string eventName, EventHandler handler) { }
		public void DetachEventHandler (string eventName, Delegate handler) { }
		public void DetachEventHandler (string eventName, EventHandler handler) { }
		public void FireEvent (string eventName) { }
		public INode InsertBefore (INode newChild, INode refChild) => null;
		public INode RemoveChild (INode child) => null;
		public INode ReplaceChild (INode newChild, INode oldChild) => null;
		public IntPtr AccessibleObject => IntPtr.Zero;
		public IAttributeCollection Attributes => null;
		public INodeList ChildNodes => null;
		public INode FirstChild => null;
		public INode LastChild => null;
		public string LocalName => null;
		public INode Next => null;
		public IDocument Owner => null;
		public INode Parent => null;
		public INode Previous => null;
		public NodeType Type => NodeType.Element;
		public string Value { get; set; }
		public event NodeEventHandler Click, DoubleClick, KeyDown, KeyPress, KeyUp, MouseDown, MouseEnter,
			MouseLeave, MouseMove, MouseOver, MouseUp, OnBlur, OnFocus;
	}

	public class Doc : Node, IDocument
	{
		string html = "";
		public Action Changed;
		public string Html { get => html; set { html = value; Changed?.Invoke (); } }
		public string BodyHtml {
			get {
				var m = Regex.Match (html, "<body[^>]*>(.*?)(</body>|$)", RegexOptions.Singleline | RegexOptions.IgnoreCase);
				return m.Success ? m.Groups [1].Value : html;
			}
		}
		public string Text => WebUtility.HtmlDecode (Regex.Replace (BodyHtml, "<[^>]*>", ""));
		public string Url { get; set; }
		public void Write (string text) => Html += text;
		public IElement Body => new El (this, true);
		public IElement DocumentElement => new El (this, false);

		/// <summary>
		/// CreateElement, GetElementById and GetElementsByTagName give null here whatever Html
		/// contains, where a DOM document would create or find the element or collection.
		/// </summary>
		public IAttribute CreateAttribute (string name) => null;
		public IElement CreateElement (string tagName) => null;
		public IElement GetElement (int x, int y) => null;
		public IElement GetElementById (string id) => null;
		public IElementCollection GetElementsByTagName (string id) => null;
		public string InvokeScript (string script) => null;
		public IElement Active => null;
		public string ActiveLinkColor { get; set; }
		public IElementCollection Anchors => null;
		public IElementCollection Applets => null;
		public string BackColor { get; set; }
		public string Background { get; set; }
		public string Charset { get; set; }
		public string Cookie { get; set; }
		public IDocumentType DocType => null;
		public string Domain => null;
		public string ForeColor { get; set; }
		public IElementCollection Forms => null;
		public IElementCollection Images => null;
		public IDOMImplementation Implementation => null;
		public string LinkColor { get; set; }
		public IElementCollection Links => null;
		public IStylesheetList Stylesheets => null;
		public string Title { get; set; }
		public string VisitedLinkColor { get; set; }
		public IWindow Window => null;
		public event EventHandler LoadStopped;
	}

	// The <html> element (body false) or the <body> element of the one document.
	public class El : Node, IElement
	{
		readonly Doc doc;
		readonly bool body;
		public El (Doc doc, bool body) { this.doc = doc; this.body = body; }
		public override bool Equals (object obj) => obj is El e && e.doc == doc && e.body == body;
		public override int GetHashCode () => body ? 1 : 0;
		/// <summary>
		/// Setting InnerHTML on the body replaces the whole document's Html in this stub, not only
		/// the body's content as in a DOM; setting InnerText does the same with the encoded text.
		/// </summary>
		public string InnerHTML { get => body ? doc.BodyHtml : doc.Html; set => doc.Html = value; }
		public string OuterHTML { get => doc.Html; set => doc.Html = value; }
		public string InnerText { get => doc.Text; set => doc.Html = WebUtility.HtmlEncode (value); }
		public string OuterText { get => doc.Text; set => InnerText = value; }
		public string TagName => body ? "BODY" : "HTML";

		public IElement AppendChild (IElement child) => null;
		public void Blur () { }
		public void Focus () { }
		/// <summary>
		/// GetAttribute gives null and HasAttribute false for every name, and SetAttribute stores
		/// nothing, unlike a DOM element, which keeps the attributes its markup or a call sets.
		/// </summary>
		public string GetAttribute (string name) => null;
		public IElementCollection GetElementsByTagName (string id) => null;
		public bool HasAttribute (string name) => false;
		public void ScrollIntoView (bool alignWithTop) { }
		public void SetAttribute (string name, string value) { }
		public IElementCollection All => null;
		public IElementCollection Children => null;
		public int ClientHeight => 0;
		public int ClientWidth => 0;
		public Stream ContentStream => null;
		public bool Disabled { get; set; }
		public int OffsetHeight => 0;
		public int OffsetLeft => 0;
		public IElement OffsetParent => null;
		public int OffsetTop => 0;
		public int OffsetWidth => 0;
		public int ScrollHeight => 0;
		public int ScrollLeft { get; set; }
		public int ScrollTop { get; set; }
		public int ScrollWidth => 0;
		public string Style { get; set; }
		public int TabIndex { get; set; }
	}
}
