using Newtonsoft.Json.Converters;
using System;
using System.Collections;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;

namespace VelraTro.Model
{
    public enum Gender
    {
        男 = 1,
        女 = 2
    }

    /// <summary>
    /// The 56 ethnic groups, by their GB 3304 codes.
    /// </summary>
    public enum Nation
    {
        汉族 = 1,
        蒙古族 = 2,
        回族 = 3,
        藏族 = 4,
        维吾尔族 = 5,
        苗族 = 6,
        彝族 = 7,
        壮族 = 8,
        布依族 = 9,
        朝鲜族 = 10,
        满族 = 11,
        侗族 = 12,
        瑶族 = 13,
        白族 = 14,
        土家族 = 15,
        哈尼族 = 16,
        哈萨克族 = 17,
        傣族 = 18,
        黎族 = 19,
        傈僳族 = 20,
        佤族 = 21,
        畲族 = 22,
        高山族 = 23,
        拉祜族 = 24,
        水族 = 25,
        东乡族 = 26,
        纳西族 = 27,
        景颇族 = 28,
        柯尔克孜族 = 29,
        土族 = 30,
        达斡尔族 = 31,
        仫佬族 = 32,
        羌族 = 33,
        布朗族 = 34,
        撒拉族 = 35,
        毛南族 = 36,
        仡佬族 = 37,
        锡伯族 = 38,
        阿昌族 = 39,
        普米族 = 40,
        塔吉克族 = 41,
        怒族 = 42,
        乌孜别克族 = 43,
        俄罗斯族 = 44,
        鄂温克族 = 45,
        德昂族 = 46,
        保安族 = 47,
        裕固族 = 48,
        京族 = 49,
        塔塔尔族 = 50,
        独龙族 = 51,
        鄂伦春族 = 52,
        赫哲族 = 53,
        门巴族 = 54,
        珞巴族 = 55,
        基诺族 = 56
    }

    public static class Extensions
    {
        /// <summary>
        /// The base address of the image host, from the ImageHost setting.
        /// </summary>
        public static string ImageHost { get; set; }

        /// <summary>
        /// False for null, an empty string and an empty sequence; true for anything else.
        /// </summary>
        public static bool HasVal(this object value)
        {
            if (value is string text)
            {
                return text.Length > 0;
            }
            if (value is IEnumerable sequence)
            {
                return sequence.Cast<object>().Any();
            }
            return value != null;
        }

        /// <summary>
        /// The value's [Description], else its name.
        /// </summary>
        public static string GetText(this Enum value)
        {
            string name = value.ToString();
            FieldInfo field = value.GetType().GetField(name);
            return field?.GetCustomAttribute<DescriptionAttribute>()?.Description ?? name;
        }

        /// <summary>
        /// The address of a file on the image host; an empty name comes back as it is.
        /// </summary>
        public static string ImageAbsoluteUri(this string fileName)
        {
            return fileName.HasVal() ? new Uri(new Uri(ImageHost), fileName).ToString() : fileName;
        }

        /// <summary>
        /// Reads an image and scales it to the given size.
        /// </summary>
        public static Image Zoom(this byte[] bytes, Size size)
        {
            using (MemoryStream stream = new MemoryStream(bytes))
            {
                using (Image source = Image.FromStream(stream))
                {
                    return new Bitmap(source, size);
                }
            }
        }

        /// <summary>
        /// Encodes the image in the given format at the given quality, from 0 to 100.
        /// </summary>
        public static byte[] ToBytes(this Image image, ImageFormat format, int quality)
        {
            ImageCodecInfo codec = ImageCodecInfo.GetImageEncoders().First(encoder => encoder.FormatID == format.Guid);
            using (EncoderParameters parameters = new EncoderParameters(1))
            {
                parameters.Param[0] = new EncoderParameter(Encoder.Quality, quality);
                using (MemoryStream stream = new MemoryStream())
                {
                    image.Save(stream, codec, parameters);
                    return stream.ToArray();
                }
            }
        }
    }

    /// <summary>
    /// Writes and reads dates as "yyyy-MM-dd HH:mm:ss".
    /// </summary>
    public class JsonDateTimeConverter : IsoDateTimeConverter
    {
        public JsonDateTimeConverter()
        {
            DateTimeFormat = "yyyy-MM-dd HH:mm:ss";
        }
    }
}
