using System.Windows;

namespace CaltaVia;

public partial class MainWindow : Window
{
    private readonly SmartPrintWindowsPrinting _smartPrintWindows = new();
    // Three sheets reach the spooler in seconds; past two minutes the driver is taken to be hung.
    private readonly SmartPrintCalibrationRunner _smartPrintCalibration = new(TimeSpan.FromMinutes(2));
}
