/*
 * Accumulates text in a StringBuilder through the Write methods and returns it from ToString. The
 * date methods do not append anything. They only return the value converted to UTC and formatted
 * with the invariant culture, so callers must write the result themselves.
 */
namespace Platform.Net
{
    using System;
    using System.Globalization;
    using System.Runtime;
    using System.Text;

    public class NetStringWriter
    {
        private StringBuilder _Target;

        public NetStringWriter()
        {
            _Target = new StringBuilder();
        }

        public void Write(string data)
        {
            _Target.Append(data);
        }

        public void Write(char data)
        {
            _Target.Append(data);
        }

        public void WriteFormat(string format, params object[] args)
        {
            _Target.AppendFormat(format, args);
        }

        public void WriteTokenOrQuotedString(string value)
        {
            // A null value writes nothing, not even empty quotes.
            if (value == null)
                return;

            // Text made only of letters, digits and the reader's token characters is written bare;
            // anything else, such as "a b", is wrapped in double quotes.
            if (NetValue.IsToken(value))
            {
                _Target.Append(value);
                return;
            }

            _Target.AppendFormat("\"{0}\"", value);
        }

        public string WriteDateTimeHttp(DateTime value)
        {
            // ToUniversalTime treats a DateTime whose Kind is Unspecified as local time before
            // converting.
            return value.ToUniversalTime().ToString("ddd, d MMM yyyy HH:mm:ss 'GMT'", CultureInfo.InvariantCulture);
        }

        public string WriteDateTimeRfc822(DateTime value)
        {
            return value.ToUniversalTime().ToString("ddd, d MMM yy HH:mm:ss UT", CultureInfo.InvariantCulture);
        }

        public string WriteDateTimeRfc1123(DateTime value)
        {
            return value.ToUniversalTime().ToString("ddd, d MMM yyyy HH:mm:ss UT", CultureInfo.InvariantCulture);
        }

        public string WriteDateTimeRfc850(DateTime value)
        {
            return value.ToUniversalTime().ToString("dddd, dd-MMM-yy HH:mm:ss UTC", CultureInfo.InvariantCulture);
        }

        public string WriteDateTimeAscTime(DateTime value)
        {
            return value.ToUniversalTime().ToString("ddd MMM dd HH:mm:ss yyyy", CultureInfo.InvariantCulture);
        }

        public override string ToString()
        {
            return _Target.ToString();
        }
    }
}
