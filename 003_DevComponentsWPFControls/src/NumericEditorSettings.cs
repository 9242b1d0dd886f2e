/*
 * Configures a numeric spinner editor: bounds, increment, precision, spinner visibility, and
 * key-repeat timing taken from the system keyboard settings. Turning EnforceMinMax on adds a
 * NumericRangeValidationRule to the inherited ValidationRules and turning it off removes it.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Linq;
using System.Diagnostics.CodeAnalysis;

namespace DevComponents.WPF.Controls
{
  public class NumericEditorSettings : EditorSettings
  {
    public NumericEditorSettings()
    {
      // KeyboardDelay ranges from 0 to 3, giving 250 to 1000 ms.
      this.RepeatDelay = SystemParameters.KeyboardDelay * 250 + 250;
      // KeyboardSpeed ranges from 0 to 31. Speed 31 gives floor(1000 / 33.5) = 29 ms and speed 0
      // gives 400 ms.
      this.RepeatInterval = (int)Math.Floor( ( 1000.0 / ( SystemParameters.KeyboardSpeed + 2.5 ) ) );
      this.MinValue = double.NegativeInfinity;
      this.MaxValue = double.PositiveInfinity;
      this.Increment = double.NaN;
      this.Precision = -1;
    }

    protected override ComponentResourceKey DefaultEditorStyleResourceKey
    {
      get
      {
        return EditingContentControl.DefaultNumericEditorStyleKey;
      }
    }

    public bool EnforceMinMax
    {
      get { return _EnforceMinMax; }
      set
      {
        // Only a real change reaches EnsureValidationRule, so setting the same value again does
        // not copy new bounds into the rule.
        if( value == _EnforceMinMax )
          return;

        _EnforceMinMax = value;

        this.EnsureValidationRule();
      }
    }

    public bool HideSpinnerButtons
    { get; set; }

    public int RepeatDelay
    { get; set; }

    public int RepeatInterval
    { get; set; }

    public double MinValue
    { get; set; }

    public double MaxValue
    { get; set; }

    public int Precision
    { get; set; }

    public bool TruncateToPrecision
    { get; set; }

    public double Increment
    { get; set; }

    private bool _EnforceMinMax = false;

    private void EnsureValidationRule()
    {
      var existingRule = ValidationRules.OfType<NumericRangeValidationRule>().FirstOrDefault();

      if( _EnforceMinMax )
      {
        if( existingRule == null )
        {
          existingRule = new NumericRangeValidationRule();
          ValidationRules.Add( existingRule );
        }

        // The bounds are copied once, at the moment enforcement turns on. Set MinValue and
        // MaxValue before enabling EnforceMinMax.
        existingRule.Minimum = this.MinValue;
        existingRule.Maximum = this.MaxValue;
      }
      else
      {
        if( existingRule != null )
        {
          // Only the first rule of this type is removed.
          ValidationRules.Remove( existingRule );
        }
      }
    }
  }
}
