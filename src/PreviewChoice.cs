/*
 * Lists the three outcomes a capture preview can end with.
 */
using System.Windows.Forms;

namespace IPSnap;

internal enum PreviewChoice { Cancel, Upload, Copy }
