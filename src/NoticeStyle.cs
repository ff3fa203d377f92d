/*
 * Defines the text styles a notice can carry as combinable bit flags.
 */
using System;
using System.Net.Sockets;
using System.Web;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Threading;
using WinForms = System.Windows.Forms;

namespace SelreRa
{
	/// <summary>
	/// Bold | Italic is 3, and Normal is 0, meaning no style.
	/// </summary>
	[Flags]
	public enum NoticeStyle { Normal = 0, Bold = 1, Italic = 2, Underline = 4, Strike = 8, Heading = 16, Code = 32 }
}
