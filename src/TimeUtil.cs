/*
 * Time helpers: a cached "now" that RefreshNowDateTimeFast updates on demand, conversions between
 * DateTime and seconds from 1970-01-01 held as a double, range checks built on those doubles, and
 * fixed-format string conversions. The Fast getters return whatever the last refresh stored.
 * Before the first refresh they hold DateTime.MinValue or zero.
 */
using System;

public class TimeUtil {
    //缓存的当前DateTime，避免每次获取都会生成新的DateTime实例
    private static DateTime m_nowDateTimeFast;

    //缓存的当前时间，供外部读取
    public static DateTime NowDateTimeFastOnlyRead;

    //获取当前的Ticks时间戳
    private static long m_nowTicksFast;

    //获取当前的毫秒数
    private static long m_nowMilliSecondsFast;

    //访问器
    public static DateTime NowDateTimeFast {
        get { return m_nowDateTimeFast; }
    }

    //访问器
    public static long NowTicksFast {
        get { return m_nowTicksFast; }
    }

    //访问器
    public static long NowMilliSecondsFast {
        get { return m_nowMilliSecondsFast; }
    }

    //刷新当前时间
    public static void RefreshNowDateTimeFast() {
        // All cached values come from this one reading, so they agree with each other.
        m_nowDateTimeFast = NowDateTime();
        NowDateTimeFastOnlyRead = NowDateTimeFast;
        m_nowTicksFast = NowDateTimeFast.Ticks;
        // 10000 ticks make a millisecond.
        m_nowMilliSecondsFast = NowTicksFast / 10000;
    }

    //获取当前时间
    public static DateTime NowDateTime() {
        return System.DateTime.Now;
    }

    //以双精度形式获取当前时间
    public static double Now() {
        return DateTime2Double(NowDateTime());
    }

    //以DateTime形式获取最小时间
    public static DateTime MinValue {
        get {
            return DateTime.MinValue;
        }
    }

    //比较时间大小关系，返回值leftTime小于rightTime返回-1，相等返回0
    //大于返回1，此方法为静态方法
    public static int Compare(double leftTime, double rightTime) {
        DateTime leftDateTime = Double2DateTime(leftTime);
        DateTime rightDateTime = Double2DateTime(rightTime);
        return leftDateTime.CompareTo(rightDateTime);
    }

    //DateTime类型值转换为double类型值，此方法为静态方法
    /*DateTime.Now.Ticks转为Double形式存储到MongoDB中，最终存储值为
     * 6.3540102186006669E+17，失去了精度，因此这里我们存储秒数，
     * 让其从1970-01-01开始到当前世界过了多少秒，存到Double类型中*/
    public static double DateTime2Double(DateTime dateTime) {
        // The epoch is parsed with no time zone and subtraction ignores Kind, so the result counts
        // seconds from local-clock midnight. Dates before 1970 give negative values.
        DateTime originDateTime = DateTime.Parse("1970-01-01");
        TimeSpan spanTime = dateTime - originDateTime;
        return spanTime.TotalSeconds;
    }

    //double类型值转换为DateTime类型值，此方法为静态方法
    public static DateTime Double2DateTime(double time) {
        DateTime originDateTime = System.Convert.ToDateTime("1970-01-01");
        // Zero maps straight to the epoch, the same value AddSeconds would give.
        if (time == 0.0)
            return originDateTime;
        else {
            DateTime dateTime = originDateTime.AddSeconds(time);
            return dateTime;
        }
    }

    //判断checkTime是否在startTime和endTime之间。返回值ture or false
    public static bool Between(double startTime, double endTime, double checkTime) {
        //结束时间小于等于开始时间 则错误
        if (startTime >= endTime) {
            // An empty or reversed range is logged and treated as not containing the time.
            LogUtilServer.All.Error("endTime less than startTime");
            return false;
        }

        //验证checkTime在startTime与endTime之间
        if (TimeUtil.Compare(checkTime, startTime) == 1 &&
            TimeUtil.Compare(checkTime, endTime) == -1)
            return true;
        // Both ends are exclusive, so a checkTime equal to startTime or endTime returns false.
        return false;
    }

    public static bool Between(double startTime, double endTime) {
        //结束时间小于等于开始时间 则错误
        if (startTime >= endTime) {
            LogUtilServer.All.Error("endTime less than startTime");
            return false;
        }
        // The same check as above, run against the current time from TimeUtil.Now.
        double checkTime = TimeUtil.Now();
        //验证checkTime在startTime与endTime之间
        if (TimeUtil.Compare(checkTime, startTime) == 1 &&
            TimeUtil.Compare(checkTime, endTime) == -1)
            return true;
        return false;
    }

    //获取时间间隔，注意dateTimeAfter要大于dataTimeBerfore否则返回错误值
    public static double TimeSpanInSecond(DateTime dateTimeBefore, DateTime dateTimeAfter) {
        TimeSpan span = dateTimeAfter - dateTimeBefore;
        // Negative when dateTimeAfter is earlier than dateTimeBefore.
        return span.TotalSeconds;
    }

    //添加秒
    public static DateTime TimeAddSeconds(DateTime dateTime, double seconds) {
        // Seconds become ticks at 10,000,000 per second, and the cast truncates toward zero. For
        // example, 1.5 seconds becomes 15,000,000 ticks.
        TimeSpan span = new TimeSpan((long)(seconds * 1000 * 10000));
        return dateTime + span;
    }

    //转为字符串
    public static string DateTimeToString(DateTime dateTime) {
        // Seven fraction digits keep full tick precision. StringToDateTime parses this exact
        // pattern with the invariant culture, so the two formats must stay identical.
        return dateTime.ToString("yyyy/MM/dd-HH:mm:ss-fffffff", System.Globalization.CultureInfo.InvariantCulture);
    }

    //字符串转为时间
    public static DateTime StringToDateTime(string dateTimeString) {
        string[] formats = {
            "yyyy/MM/dd-HH:mm:ss-fffffff"
        };
        if (DateTime.TryParseExact(dateTimeString, formats, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out DateTime dateTime)) {
            return dateTime;
        }
        // Null, empty or differently formatted text returns DateTime.MinValue instead of throwing.
        // Callers cannot tell a failed parse from that value itself.
        return DateTime.MinValue;
    }

    //时间转紧凑字符串形式（"yyyyMMddHHmmss"），转换后秒以下的数据丢失
    public static string DateTimeToCompactString(DateTime dateTime) {
        // Fractional seconds are dropped, so CompactStringToDateTime gives back the value
        // truncated to the second.
        return $"{dateTime:yyyyMMddHHmmss}";
    }

    //紧凑字符串转时间形式（"yyyyMMddHHmmss"）
    public static DateTime CompactStringToDateTime(string dateTimeString) {
        string[] formats = {
            "yyyyMMddHHmmss"
        };
        if (DateTime.TryParseExact(dateTimeString, formats, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out DateTime dateTime)) {
            return dateTime;
        }
        // Failure likewise returns DateTime.MinValue.
        return DateTime.MinValue;
    }
}
