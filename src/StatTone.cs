/*
 * Declares the four tones a stat can take: good, warning, risk, neutral.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace SelreRa
{
	internal enum StatTone { Good, Warning, Risk, Neutral }
}
