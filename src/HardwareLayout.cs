/*
 * Fits a design that is 400 units wide into the available space. It sets aside a fixed area, plus
 * 34 units when temperatures are shown, and gives the leftover height to a drive list that scrolls
 * when that height runs short.
 */
using System;

namespace Galrazo {
  public sealed class HardwareLayout {
    public const double DriveRowHeight = 28, DriveHeadingHeight = 20, TemperatureHeight = 34;
    public double Width, Height, DesignHeight, DriveHeight, MinimumWidth, MaximumWidth, MinimumHeight;
    public bool ScrollDrives;
    public static HardwareLayout Calculate(double requestedWidth, double availableWidth, double availableHeight, int drives, bool temperatures) {
      drives = Math.Max(0, drives);
      var fixedHeight = 406 + (temperatures ? TemperatureHeight : 0);
      var maximumDrives = drives == 0 ? 0 : DriveHeadingHeight + drives * DriveRowHeight;
      var designHeight = fixedHeight + (drives == 0 ? 0 : 48);
      // Width is capped at 520, at the available width, and at the width where the design height
      // still fits. Example: 3 drives with temperatures give a design height of 488, so an
      // available height of 600 caps the width near 491.8.
      var maximumWidth = Math.Max(1, Math.Min(520, Math.Min(availableWidth, availableHeight * 400 / designHeight)));
      var minimumWidth = Math.Min(400, maximumWidth);
      var width = Math.Max(minimumWidth, Math.Min(maximumWidth, requestedWidth));
      var scale = width / 400;
      // In that example the scale is about 1.23, so 600 / 1.23 - 440 leaves 48 of the 104 units
      // the list needs. Drives scroll only when the area falls more than 0.1 short of the full
      // list.
      var drive = Math.Min(maximumDrives, Math.Max(0, availableHeight / scale - fixedHeight));
      return new HardwareLayout { Width = width, DesignHeight = fixedHeight + drive, Height = (fixedHeight + drive) * scale, DriveHeight = drive,
        ScrollDrives = drive + .1 < maximumDrives, MinimumWidth = minimumWidth, MaximumWidth = maximumWidth, MinimumHeight = designHeight * minimumWidth / 400 };
    }
  }
}
