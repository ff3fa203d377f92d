/*
 * Shows a list of styled notice runs in a read-only, borderless rich text box hosted inside this
 * panel, while the panel draws a slim scrollbar thumb in its own right margin and handles wheel
 * and thumb-drag scrolling. BuildText rebuilds the box text from the runs and records a LinkRange
 * for every run that has a URL. Mouse, keyboard and copy handling look those ranges up by
 * character index and raise LinkRequested or CopyRequested rather than acting themselves. Unit
 * scales fonts and margins, and changing it discards the cached fonts, rebuilds the text and
 * re-lays out the box.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
namespace SelreRa
{
    public sealed class NotesDocument : UserControl
    {
	[DllImport("user32.dll")] private static extern IntPtr SendMessage(IntPtr window,int message,IntPtr w,IntPtr l);
	[DllImport("user32.dll")] private static extern IntPtr SendMessage(IntPtr window,int message,IntPtr w,ref FormatRange range);
	[StructLayout(LayoutKind.Sequential)] private struct NativeRect { public int Left,Top,Right,Bottom; }
	[StructLayout(LayoutKind.Sequential)] private struct CharacterRange { public int Min,Max; }
	[StructLayout(LayoutKind.Sequential)] private struct FormatRange { public IntPtr Hdc,Target; public NativeRect Area,Page; public CharacterRange Chars; }
	private readonly RichTextBox editor=new RichTextBox();
	/// <summary>
	/// Character ranges of the box text that are links, rebuilt on every BuildText, so their
	/// offsets only match the text it last produced.
	/// </summary>
	private readonly List<LinkRange> links=new List<LinkRange>();
	private readonly List<NoticeRun> runs=new List<NoticeRun>();
	/// <summary>
	/// One Font per style combination at the current Unit, owned by this control and disposed when
	/// Unit changes or on Dispose.
	/// </summary>
	private readonly Dictionary<NoticeStyle,Font> fonts=new Dictionary<NoticeStyle,Font>();
	private readonly ToolTip tip=new ToolTip();
	private float unit=1;
	/// <summary>
	/// Where the last press inside the box happened, so that a release can be told apart from a
	/// drag.
	/// </summary>
	private Point textMouseDown;
	private bool dragging;
	/// <summary>
	/// The press Y and the first line at the moment a thumb drag starts; each drag move is measured
	/// from these two values.
	/// </summary>
	private int dragStart;
	private int firstStart;
	private string hoverUrl;
	public event Action<string> LinkRequested;
	public event Action<string> CopyRequested;
	public Point EditorScreenLocation{get{return editor.PointToScreen(Point.Empty);}}
	public float Unit{
	    get{return unit;}
	    set{
		// Values below 0.1 are clamped, and changes under 0.001 are ignored so that setting the
		// same scale again does not rebuild the text.
		float next=Math.Max(0.1f,value);
		if(Math.Abs(unit-next)<0.001f){return;}unit=next;
		// The box font is cleared before the cached fonts are disposed, so the box never keeps a
		// disposed font.
		editor.Font=null;
		foreach(Font font in fonts.Values){font.Dispose();}
		fonts.Clear();BuildText();LayoutText();
	    }
	}
	public string ContentAccessibleName{get{return editor.AccessibleName;} set{editor.AccessibleName=value;}}
	public NotesDocument(NotesResult result)
	{
	    DoubleBuffered=true;BackColor=Theme.Card;AccessibleRole=AccessibleRole.Document;
	    editor.BorderStyle=BorderStyle.None;editor.BackColor=Theme.Card;editor.ForeColor=Theme.Text;
	    editor.ReadOnly=true;editor.DetectUrls=false;editor.ScrollBars=RichTextBoxScrollBars.None;
	    editor.HideSelection=false;editor.WordWrap=true;editor.ShortcutsEnabled=true;editor.TabStop=true;
	    editor.AccessibleName=L.T("可选择和复制的公告正文");Controls.Add(editor);
	    editor.MouseDown+=(sender,e)=>{textMouseDown=e.Location;};
	    editor.MouseUp+=ClickLink;
	    // The tooltip is only reset when the hovered URL changes, and an empty string clears it
	    // when the pointer leaves a link.
	    editor.MouseMove+=(sender,e)=>{LinkRange link=LinkAtPoint(e.Location);string url=link==null?null:link.Url;editor.Cursor=url==null?Cursors.IBeam:Cursors.Hand;if(url!=hoverUrl){hoverUrl=url;tip.SetToolTip(editor,url??"");}};
	    editor.KeyDown+=(sender,e)=>
	    {
		if(e.Control&&e.KeyCode==Keys.A){editor.SelectAll();e.SuppressKeyPress=true;return;}
		// Ctrl+C copies the selection and Ctrl+Shift+C copies the URL of the link at the caret,
		// both through CopyRequested. The key is always swallowed, even when nothing is copied.
		if(e.Control&&e.KeyCode==Keys.C)
		{
		    LinkRange shiftedLink=e.Shift?LinkAt(editor.SelectionStart):null;
		    if(e.Shift&&shiftedLink!=null){RequestCopy(shiftedLink.Url);}
		    else if(!e.Shift&&editor.SelectionLength>0){RequestCopy(editor.SelectedText);}
		    e.SuppressKeyPress=true;
		}
		else if(e.Control&&e.KeyCode==Keys.Enter){ActivateLink(editor.SelectionStart);e.SuppressKeyPress=true;}
	    };
	    editor.VScroll+=(sender,e)=>Invalidate();
	    editor.SelectionChanged+=(sender,e)=>Invalidate();
	    // Scrolling goes through the panel's own line logic, and the event is marked handled so
	    // the box does not also scroll.
	    editor.MouseWheel+=(sender,e)=>{ScrollWheel(e.Delta);HandledMouseEventArgs handled=e as HandledMouseEventArgs;if(handled!=null){handled.Handled=true;}};
	    runs.AddRange(NotesMarkup.Document(result));
	    BuildText();LayoutText();
	}
	public NotesDocument(List<NoticeRun> content) : this((NotesResult)null) { SetRuns(content); }
	public void SetRuns(IEnumerable<NoticeRun> content)
	{
	    runs.Clear();
	    runs.AddRange(content);
	    BuildText();
	}
	private Font FontFor(NoticeStyle style)
	{
	    Font found;
	    if(fonts.TryGetValue(style,out found)){return found;}
	    FontStyle fontStyle=FontStyle.Regular;
	    if((style&NoticeStyle.Bold)!=0){fontStyle|=FontStyle.Bold;}
	    if((style&NoticeStyle.Italic)!=0){fontStyle|=FontStyle.Italic;}
	    if((style&NoticeStyle.Underline)!=0){fontStyle|=FontStyle.Underline;}
	    if((style&NoticeStyle.Strike)!=0){fontStyle|=FontStyle.Strikeout;}
	    // Headings use 17 pixels and other runs 14, times unit, so at Unit 1.5 a heading is 25.5
	    // pixels; Code picks the generic monospace family.
	    found=new Font((style&NoticeStyle.Code)!=0?FontFamily.GenericMonospace.Name:Theme.FontName,((style&NoticeStyle.Heading)!=0?17:14)*unit,fontStyle,GraphicsUnit.Pixel);
	    fonts.Add(style,found);
	    return found;
	}
	private void BuildText()
	{
	    // The caret position is saved here and clamped to the new text length after the rebuild.
	    int selection=editor.SelectionStart;editor.Clear();links.Clear();editor.Font=FontFor(NoticeStyle.Normal);
	    foreach(NoticeRun run in runs)
	    {
		int start=editor.TextLength;editor.Select(start,0);
		// Any run with a URL gets Underline added, so a link uses a different cached font than the
		// same style without a link.
		editor.SelectionFont=FontFor(run.Style|(run.Url==null?NoticeStyle.Normal:NoticeStyle.Underline));
		// Colour priority is link, then heading, then italic, then a fixed grey-blue for body
		// text.
		editor.SelectionColor=run.Url!=null?Theme.Mint:(run.Style&NoticeStyle.Heading)!=0?Theme.Text:(run.Style&NoticeStyle.Italic)!=0?Theme.Muted:Color.FromArgb(190,201,214);
		editor.AppendText(run.Text);
		// Start and length come from TextLength before and after the append, so the ranges use the
		// box's own character indices.
		if(run.Url!=null){links.Add(new LinkRange{Start=start,Length=editor.TextLength-start,Url=run.Url});}
	    }
	    editor.Select(Math.Min(selection,editor.TextLength),0);editor.ScrollToCaret();Invalidate();
	}
	private void LayoutText()
	{
	    // The box is inset 24 units left and 20 top and leaves 29 units on the right for the
	    // thumb, e.g. a panel 400 wide at Unit 1 gives a width of 347.
	    if(editor!=null){editor.SetBounds((int)(24*unit),(int)(20*unit),Math.Max(1,Width-(int)(53*unit)),Math.Max(1,Height-(int)(40*unit)));}Invalidate();
	}
	protected override void OnResize(EventArgs e)
	{
	    base.OnResize(e);LayoutText();
	}
	public void FocusText(){editor.Focus();}
	private LinkRange LinkAt(int index){return links.Find(delegate(LinkRange link){return index>=link.Start&&index<link.Start+link.Length;});}
	private LinkRange LinkAtPoint(Point point)
	{
	    int index=editor.GetCharIndexFromPosition(point);LinkRange link=LinkAt(index);
	    if(link==null){return null;}
	    // GetCharIndexFromPosition returns the nearest character even past the end of a line. A
	    // hit is therefore only accepted within that glyph's width plus 3 pixels and one line
	    // height plus 3, measured with the box's base font.
	    Point start=editor.GetPositionFromCharIndex(index);int glyphWidth=TextRenderer.MeasureText(editor.Text.Substring(index,1),editor.Font,Size.Empty,TextFormatFlags.NoPadding).Width;
	    return point.X>=start.X&&point.X<=start.X+glyphWidth+3&&point.Y>=start.Y&&point.Y<=start.Y+editor.Font.Height+3?link:null;
	}
	private void ClickLink(object sender,MouseEventArgs e)
	{
	    // Only a plain left click counts: no selection, and at most 5 pixels of combined X and Y
	    // movement since the press, so drag-selecting across a link does not open it.
	    if(e.Button!=MouseButtons.Left||editor.SelectionLength!=0||Math.Abs(e.X-textMouseDown.X)+Math.Abs(e.Y-textMouseDown.Y)>5){return;}
	    LinkRange link=LinkAtPoint(e.Location);
	    if(link!=null&&LinkRequested!=null){LinkRequested(link.Url);}
	}
	public void ActivateLink(int index)
	{
	    LinkRange link=LinkAt(index);
	    if(link!=null&&LinkRequested!=null){LinkRequested(link.Url);}
	}
	private void RequestCopy(string text){if(CopyRequested!=null){CopyRequested(text);}}
	public void CopyAll(){RequestCopy(NotesMarkup.Export(runs).Trim());}
	private int FirstLine{get{return (int)SendMessage(editor.Handle,0xCE,IntPtr.Zero,IntPtr.Zero);}}
	private int TotalLines{get{return Math.Max(1,(int)SendMessage(editor.Handle,0xBA,IntPtr.Zero,IntPtr.Zero));}}
	private int VisibleLines{get{return Math.Max(1,editor.Height/Math.Max(1,editor.Font.Height));}}
	private void ScrollTo(int line)
	{
	    int limit=Math.Max(0,TotalLines-VisibleLines);SendMessage(editor.Handle,0xB6,IntPtr.Zero,new IntPtr(Math.Max(0,Math.Min(limit,line))-FirstLine));Invalidate();
	}
	/// <summary>
	/// Each 120 of delta moves the system wheel-line count, with positive deltas scrolling up; 240
	/// with 3 lines moves 6 lines up. Integer division makes a delta under 120 move nothing.
	/// </summary>
	private void ScrollWheel(int delta){ScrollTo(FirstLine-(delta/120)*Math.Max(1,SystemInformation.MouseWheelScrollLines));}
	protected override void OnMouseWheel(MouseEventArgs e)
	{
	    ScrollWheel(e.Delta);HandledMouseEventArgs handled=e as HandledMouseEventArgs;if(handled!=null){handled.Handled=true;}base.OnMouseWheel(e);
	}
	protected override void OnPaint(PaintEventArgs e)
	{
	    base.OnPaint(e);
	    int total=TotalLines,visible=VisibleLines;if(total<=visible){return;}
	    float track=Height-24*unit,thumbHeight=Math.Max(34*unit,track*visible/total),thumbTop=12*unit+(track-thumbHeight)*Math.Min(1,(float)FirstLine/Math.Max(1,total-visible));
	    Theme.CardBox(e.Graphics,new RectangleF(Width-9*unit,thumbTop,3*unit,thumbHeight),Color.FromArgb(87,99,117),1.5f*unit);
	}
	protected override void OnMouseDown(MouseEventArgs e)
	{
	    // A left press within 19 units of the right edge starts a drag and captures the mouse, but
	    // only while there is something to scroll.
	    if(e.Button==MouseButtons.Left&&e.X>=Width-19*unit&&TotalLines>VisibleLines)
	    {dragging=true;Capture=true;dragStart=e.Y;firstStart=FirstLine;}
	    base.OnMouseDown(e);
	}
	protected override void OnMouseMove(MouseEventArgs e)
	{
	    if(dragging)
	    {
		float track=Height-24*unit,thumbHeight=Math.Max(34*unit,track*VisibleLines/TotalLines);
		// Pixel movement maps to lines by the ratio of scrollable lines to free track length, e.g.
		// 75 lines over 300 pixels means a 30-pixel drag scrolls 7 lines.
		ScrollTo(firstStart+(int)((e.Y-dragStart)*Math.Max(1,TotalLines-VisibleLines)/Math.Max(1,track-thumbHeight)));
	    }
	    base.OnMouseMove(e);
	}
	protected override void OnMouseUp(MouseEventArgs e){dragging=false;Capture=false;base.OnMouseUp(e);}
	public void RenderText(Bitmap bitmap,Point location)
	{
	    using(Graphics graphics=Graphics.FromImage(bitmap))
	    {
		using(Brush brush=new SolidBrush(Theme.Card)){graphics.FillRectangle(brush,new Rectangle(location,editor.Size));}
		// Pixel coordinates are multiplied by 1440 over the DPI, so at 96 DPI the factor is 15 and
		// an X of 10 becomes 150.
		float deviceX=1440f/graphics.DpiX,deviceY=1440f/graphics.DpiY;
		IntPtr hdc=graphics.GetHdc();
		try
		{
		    NativeRect area=new NativeRect{Left=(int)(location.X*deviceX),Top=(int)(location.Y*deviceY),Right=(int)((location.X+editor.Width)*deviceX),Bottom=(int)((location.Y+editor.Height)*deviceY)};
		    // Drawing starts at the first character of the first visible line, runs to the end of
		    // the text (-1) and is clipped to a box-sized area at location.
		    FormatRange range=new FormatRange{Hdc=hdc,Target=hdc,Area=area,Page=area,Chars=new CharacterRange{Min=editor.GetFirstCharIndexFromLine(FirstLine),Max=-1}};
		    SendMessage(editor.Handle,0x439,new IntPtr(1),ref range);
		    SendMessage(editor.Handle,0x439,IntPtr.Zero,IntPtr.Zero);
		}
		finally{graphics.ReleaseHdc(hdc);}
	    }
	}
	protected override void Dispose(bool disposing)
	{
	    // The base dispose runs first and disposes the child box, so the cached fonts are only
	    // freed after it.
	    base.Dispose(disposing);
	    if(disposing)
	    {
		tip.Dispose();
		foreach(Font font in fonts.Values){font.Dispose();}fonts.Clear();
	    }
	}
	/// <summary>
	/// A half-open range from Start up to Start+Length, as LinkAt tests it.
	/// </summary>
	private sealed class LinkRange { public int Start,Length;public string Url; }
    }
}
