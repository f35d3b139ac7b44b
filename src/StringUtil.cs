/*
 * Plain string helpers for truncation, joining, key/value list conversion and character counting,
 * plus a small parser for rich-text markup. GetSubStringWithHtmlFormatTag walks a string from left
 * to right. GetHtmlFormatTag finds the next "<...>" and reads its name, then
 * GetSubStringBetweenHtmlFormatTag locates the following "</...>" and records positions in a
 * HtmlFormatTagInfo. Untagged text before or after tags becomes its own entry with a null tag, and
 * pieces are listed in source order.
 */
using System;
using System.Collections.Generic;
using NetMessageCommon;

public class StringUtil
{
    //截串，某字符串可能很长大于N个字符时，我们只显示前（N-"..."）部分+"..."
    public static string CutOff(string source, int lenReserve, string suffix="...")
    {
        // A truncated result has exactly lenReserve characters including the suffix, e.g.
        // CutOff("abcdefghij", 6) keeps "abc" and returns "abc...". lenReserve must be at least
        // suffix.Length, or Substring throws.
        if(source.Length <= lenReserve)
            return source;
        int lenRemain = lenReserve - suffix.Length;
        string result = source.Substring(0, lenRemain);
        result += suffix;
        return result;
    }

    //拼接字符串，合并targetString和appendString两个字符串成为一个字符串，中间插入splitString如逗号，分号等作为间隔
    public static string Concat(string targetString, string appendString, string splitString)
    {
        // A null or empty target yields appendString alone with no leading separator, so repeated
        // calls build "a,b,c" starting from "". An empty appendString still adds the separator,
        // giving "a,".
        if (string.IsNullOrEmpty(targetString))
            return appendString;
        return targetString + splitString + appendString;
    }

    //上一个字符串转list<StringStringKeyValue>为字典
    public static Dictionary<string, string> ConvertToDict(List<StringStringKeyValue> stringStringKeyValueList)
    {
        Dictionary<string, string> dict = new Dictionary<string, string>();
        foreach (var item in stringStringKeyValueList)
        {
            // Add throws on a repeated key, so the list must hold unique keys.
            dict.Add(item.key, item.value);
        }
        return dict;
    }

    public static List<StringStringKeyValue> ConvertToStringStringKeyValueList(string[] strKeyList, string[] strValueList)
    {
        List<StringStringKeyValue> strStrKeyValueList = new List<StringStringKeyValue>();
        // Pairs entries by index over the key array. The value array needs at least as many items,
        // and any extra values are ignored.
        for (int i = 0; i < strKeyList.Length; i++)
        {
            StringStringKeyValue kv = new StringStringKeyValue();
            kv.key = strKeyList[i];
            kv.value = strValueList[i];
            strStrKeyValueList.Add(kv);
        }
        return strStrKeyValueList;
    }

    //自动插入逗号分隔符，拼接字符串
    public static string AssmbleCommaSplitString(params string[] ss)
    {
        string s = "";
        foreach (var item in ss)
        {
            s += item;
            s += ",";
        }
        // TrimEnd strips every trailing comma, not only the last one, so ("a", "b", "") gives
        // "a,b" rather than "a,b,". Calling with no arguments gives "".
        s = s.TrimEnd(",".ToCharArray());
        return s;
    }

    //计算一个字符串中ASCII码字符个数
    public static int GetAsciiLetterCount(string s)
    {
        int count = 0;
        foreach (char ch in s)
        {
            // char is unsigned, so this counts UTF-16 code units from 0 to 127.
            if (ch >= 0 && ch <= 127)
                count++;
        }
        return count;
    }

    //计算一个字符串中非ASCII码字符个数
    public static int GetOtherLetterCount(string s)
    {
        // Counted in UTF-16 code units, so a character outside the Basic Multilingual Plane adds
        // two.
        return s.Length - GetAsciiLetterCount(s);
    }

    //在string中查找匹配<...>模式的字符串并返回
    public static bool GetHtmlFormatTag(string source, int startIndex, out string htmlFormatTag)
    {
        //初始化htmlFormatTag为null
        htmlFormatTag = null;
        //查找<>模式的tag，标记开始符号为"<"
        var startFlag = "<";
        var endFlag = ">";
        //标记"<xxxx=yyy>" 匹配"="后的字符，比如说字符串中包含<color=red>，我们只取color放入tag中
        var splitEqualFlag = "=";
        // Finds the first '<' at or after startIndex, not necessarily at it, and false means no
        // tag remains. A '<' with no later '>' throws, and the exception text carries the whole
        // source.
        int startTagIndex = source.IndexOf(startFlag, startIndex);
        //循环结束标记，如果没有查找到tag匹配直接返回
        if (startTagIndex == -1)
            return false;
        //标记</xxx>
        int endTagIndex = source.IndexOf(endFlag, startTagIndex);
        //只有<但是缺>说明表现层给的参数不合法
        if (endTagIndex == -1)
            throw new Exception("source = " + source + " startIndex = " + startIndex);
        //标记"<xxxx=yyy>" 匹配"="后的字符，比如说字符串中包含<color=red>，我们只取color放入tag中
        int sliceIndex = source.IndexOf(splitEqualFlag, startTagIndex);
        // For "a<color=red>b</color>" from 0, '<' is at 1, '>' at 11 and '=' at 7, so the name is
        // "color". A closing tag read the same way gives "/color", and "<b>" gives "b".
        int splitEndTagIndex = endTagIndex;
        //小于endTagIndex表示确实存在比如说<color=red>串，要取"="之前的值
        if (sliceIndex != -1 && sliceIndex < endTagIndex)
            splitEndTagIndex = sliceIndex;
        //这之间是我们要的值
        htmlFormatTag = source.Substring(startTagIndex + 1, splitEndTagIndex - startTagIndex - 1);
        return true;
    }

    /// <summary>
    /// One piece of a parsed string. For a tagged piece, the four indexes are absolute positions of
    /// '&lt;', the first '&gt;', the "&lt;/" and the closing '&gt;'. For plain text, tag is null
    /// and both texts hold the text; the start fields hold its start position and the end fields
    /// hold its length minus one.
    /// </summary>
    public class HtmlFormatTagInfo
    {
        /// <summary>
        /// 标签内容
        /// </summary>
        public string tag;
        ///范围内容
        public string contextBetweenTag;
        /// <summary>
        /// 所有内容
        /// </summary>
        public string contextAll;
        /// 标签开始头标识符在字符串中的下标
        public int tagStartStartFlagIndex;
        /// 标签开始尾标识符在字符串中的下标
        public int tagStartEndFlagIndex;
        /// 标签结束头标识符在字符串中的下标
        public int tagEndStartFlagIndex;
        /// 标签结束尾标识符在字符串中的下标
        public int tagEndEndFlagIndex;
    }
    /// <summary>
    /// 检测标签
    /// </summary>
    /// <param name="source"></param>
    /// <returns> str1 <color=red>str2</color> str3 </returns>
    /// 结果是3个元素 分别是str1 str2 str3 
    public static List<HtmlFormatTagInfo> GetSubStringWithHtmlFormatTag(string source)
    {
        List < HtmlFormatTagInfo > infoList = new List<HtmlFormatTagInfo>();
        // An empty source returns an empty list. "str1 <color=red>str2</color> str3" yields "str1
        // ", then the tag "color" with contextBetweenTag "str2", then " str3".
        for (int i = 0; i <= (source.Length - 1); i++)
        {
            String htmlFormatTag;
            HtmlFormatTagInfo info ;
            // The position i is already known to have a '<' ahead of it, so the pair search starts
            // from the same point. A tag with no closing tag after it leaves the rest plain text.
            if (GetHtmlFormatTag(source, i, out htmlFormatTag) == true && GetSubStringBetweenHtmlFormatTag(source, i, htmlFormatTag, out info))
            {
                // Text between i and the tag's '<' becomes a plain entry placed before the tag's
                // entry.
                if (i < info.tagStartStartFlagIndex)
                {
                    var unTagInfo = new HtmlFormatTagInfo();
                    unTagInfo.tag = null;
                    unTagInfo.contextAll = source.Substring(i, info.tagStartStartFlagIndex - i);
                    unTagInfo.contextBetweenTag = unTagInfo.contextAll;
                    unTagInfo.tagStartStartFlagIndex = i;
                    unTagInfo.tagStartEndFlagIndex = unTagInfo.tagStartStartFlagIndex;

                    unTagInfo.tagEndStartFlagIndex = info.tagStartStartFlagIndex - i - 1;
                    unTagInfo.tagEndEndFlagIndex = unTagInfo.tagEndStartFlagIndex;
                    infoList.Add(unTagInfo);
                }
                infoList.Add(info);
                // The loop's i++ then moves past the closing '>', so the next search starts right
                // after the tag. A string that ends with a tag adds no trailing plain entry.
                i = info.tagEndEndFlagIndex;//此处跳过标签
            }
            else
            { 
                if (i > (source.Length - 1))//如果超出范围 则跳出循环
                    break;
                var unTagInfo = new HtmlFormatTagInfo();
                unTagInfo.tag = null;
                // Everything from i onward becomes one final plain entry, including any '<' whose
                // tag has no later "</".
                unTagInfo.contextAll = source.Substring(i, source.Length - i);
                unTagInfo.contextBetweenTag = unTagInfo.contextAll;
                unTagInfo.tagStartStartFlagIndex = i;
                unTagInfo.tagStartEndFlagIndex = unTagInfo.tagStartStartFlagIndex;

                unTagInfo.tagEndStartFlagIndex = source.Length - i - 1;
                unTagInfo.tagEndEndFlagIndex = unTagInfo.tagEndStartFlagIndex;
                infoList.Add(unTagInfo);
                break;
            }
        }
        return infoList;
    }

    /// <summary>
    /// Requires a '&lt;' followed by '&gt;' at or after startIndex, which callers ensure by calling
    /// GetHtmlFormatTag first. htmlFormatTag is stored as given, not read here.
    /// </summary>
    public static bool GetSubStringBetweenHtmlFormatTag(string source, int startIndex, string htmlFormatTag, out HtmlFormatTagInfo info)
    {
        //查找<tag>模式的source
        var startFlag = "<";
        var endFlag = ">";

        //tag结束标记在tag结束标记头</为首
        var startEndTagFlag = "</";
        //<tag></tag>end
        var endEndTagFlag = ">";

        // For "x<b>y</b>" from 0, the indexes are 1, 3, 5 and 8, giving contextAll "<b>y</b>" and
        // contextBetweenTag "y".
        info = new HtmlFormatTagInfo();
        //查询开始 头<Index
        info.tagStartStartFlagIndex = source.IndexOf(startFlag, startIndex);

        //查询结束 尾>Index
        info.tagStartEndFlagIndex = source.IndexOf(endFlag, info.tagStartStartFlagIndex);

        //查询结束 头</Index
        info.tagEndStartFlagIndex = source.IndexOf(startEndTagFlag, info.tagStartEndFlagIndex);
        // The closing tag is the first "</" after the opening '>', and its name is not compared
        // with the opening one. Nested tags therefore pair the outer opening tag with the inner
        // closing tag.
        if (info.tagEndStartFlagIndex == -1)
            return false;

        //查询结束 尾>Index
        info.tagEndEndFlagIndex = source.IndexOf(endEndTagFlag, info.tagEndStartFlagIndex);

        //tag内容
        info.tag = htmlFormatTag;

        //源文件
        info.contextAll = source.Substring(info.tagStartStartFlagIndex, info.tagEndEndFlagIndex - info.tagStartStartFlagIndex + 1);
        //tag内部文件
        info.contextBetweenTag = source.Substring(info.tagStartEndFlagIndex + 1, info.tagEndStartFlagIndex - info.tagStartEndFlagIndex - 1);
        return true;
    }
}
