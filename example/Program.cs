// Reads the status of the printer named on the command line and prints the report.
using System;
using SlideSettings;

var printer = new SlidePrinter(args[0]);
printer.Refresh(2, 100);
Console.Write(printer.ToString());
