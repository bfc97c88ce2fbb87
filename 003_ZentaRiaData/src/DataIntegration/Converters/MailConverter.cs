/*
 * Stores a MailAddress as its ToString text and parses that text back on read, instead of using
 * the base class's JSON form.
 */
using System;
using System.Web.Script.Serialization;
using System.Net.Mail;

namespace ZentaRia.Data.DataIntegration.Converters
{
  /// <summary>
  /// Handles mailAddress serialization/deserialization.
  /// </summary>
  public class MailConverter : BaseConverter<MailAddress>
  {

    protected override MailAddress Convert(string value, MailAddress defaultValue)
    {
      // Only null returns the default; text that the MailAddress constructor cannot parse makes it
      // throw.
      if (value != null)
        return new MailAddress(value);

      return defaultValue;
    }


    protected override string ConvertBack(MailAddress value)
    {
      if (value != null)
        return value.ToString();

      return null;
    }

  }
}
