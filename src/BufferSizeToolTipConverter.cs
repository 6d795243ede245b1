/*
 * Formats a slider position as a millisecond tooltip through BufferLayoutPolicy, rounding to 0.1
 * ms or to whole samples at the current ASIO sample rate. The conversion is one way only.
 */
namespace PribeZa;

using Microsoft.UI.Xaml.Data;

/// <summary>
/// Slider の座標値をミリ秒へ変換して表示する。通常は 1 サンプル単位に丸め、
/// 高精度表示では 0.1 ms 単位で表示する。
/// </summary>
public sealed class BufferSizeToolTipConverter : IValueConverter
    {
        public bool RequestPrecision { get; set; }

        public object Convert(object value, Type targetType, object parameter, string language)
        {
            var position = (double)value;
            var milliseconds = BufferLayoutPolicy.MillisecondsFromPosition(position);
            int sampleRate = AppSetting.Instance.asioSetting.sampleRate;

            // 高精度表示は 0.1 ms 単位、通常はサンプルレートに合わせて
            // 1 サンプル単位へ丸める。表示用の値を丸めるだけで設定値は変えない。
            if (RequestPrecision)
            {
                // For example, 5.06 ms becomes 50.6, rounds to 51 and shows as 5.1 ms.
                milliseconds = Math.Round(milliseconds * 10d) / 10d;
            }
            else if (sampleRate > 0)
            {
                // For example, at 48000 Hz, 5.01 ms is 240.48 samples, which rounds to 240 and
                // shows as 5 ms. With a rate of 0 or less the value is shown unrounded.
                milliseconds = (double)Math.Round(milliseconds * (double)sampleRate / 1000d)
                    * 1000d / sampleRate;
            }
            return $"設定 {milliseconds:0.##} ms";
        }

        public object ConvertBack(object value, Type targetType, object parameter, string language)
        {
            throw new NotSupportedException();
        }
    }
