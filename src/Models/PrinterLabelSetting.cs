/*
 * Settings for one label printer, covering address, label type, size, margins, line limits, waits
 * and retry. Almost all members are nullable, so an unset value stays distinct from false or 0.
 */
using Ralvelia.Models.Enum;
namespace Ralvelia.Models;

public class PrinterLabelSetting
{
    public int? id { get; set; }
    
    public int? userid { get; set; }

    public string ip { get; set; } = string.Empty;

    public string port { get; set; } = string.Empty;

    public string printerLabelType { get; set; } = string.Empty;
    
    /// <summary>
    /// The string printerLabelType and the enum printerLabelTypeEnum are stored separately, and
    /// nothing in this class keeps them in step.
    /// </summary>
    public PrinterLabelType? printerLabelTypeEnum { get; set; }
    
    public bool? autoPrint { get; set; }
    
    public bool? autoPrintResto { get; set; }
    
    public bool? hidePriceWhenPrint { get; set; }
    
    public int? printerWidthMM { get; set; }
    
    public int? printerHeightMM { get; set; }
    
    public int? spaceLeft { get; set; }
    
    public int? spaceTop { get; set; }
    
    public bool? reversePaper { get; set; }
    
    public int? maxCharsPerLine { get; set; }
    
    public bool? showPhoneOnLabel { get; set; }
    
    public int? maxLinesPerLabel { get; set; }
    
    public int? waitTimeBeforeClosed { get; set; }
    
    public int? waitTimeEachLabel { get; set; }

    public bool? retryIfFailed { get; set; }
    
    /// <summary>
    /// labelSize has no initializer, so it is null rather than empty when absent.
    /// </summary>
    public string labelSize { get; set; }
}
