/*
 * Defines the common result envelope and its variants. Every result derives from ResultInfo, which
 * starts out successful and carries empty user, log and call-stack messages. The subclasses add an
 * SQL text, a string id, a typed result, lists, or id/name pairs. The file also holds two small
 * paging and session records that stand alone.
 */
using System.ComponentModel;
using System.Collections.Generic;

namespace Belnetia.Pridavex.Common.Models
{
    public class ResultInfo
    {
        /// <summary>
        /// DefaultValue attributes describe defaults but do not assign them, so this constructor
        /// sets the same values: a new result reads as a success with empty, non-null message
        /// strings.
        /// </summary>
        public ResultInfo()
        {
            Success = true;
            UserMessage = "";
            LogMessage = "";
            CallStack = "";
        }

        [DefaultValue(true)]
        public bool Success { get; set; }

        [DefaultValue("")]
        public string UserMessage { get; set; } //user display, maybe popup window

        [DefaultValue("")]
        public string LogMessage { get; set; }

        [DefaultValue("")]
        public string CallStack { get; set; }
    }

    public class ResultSqlInfo : ResultInfo
    {
        /// <summary>
        /// Starts ExecSql as an empty string to match its DefaultValue.
        /// </summary>
        public ResultSqlInfo()
        {
            ExecSql = "";
        }

        [DefaultValue("")]
        public string ExecSql { get; set; }
    }

    public class ResultInfoId : ResultInfo
    {
        /// <summary>
        /// The id starts as the string "0" rather than null, so callers reading it before
        /// assignment get a parseable value.
        /// </summary>
        public ResultInfoId()
        {
            Id = "0";
        }

        public string Id { get; set; }
    }

    public class ResultInfoGuid : ResultInfo
    {
        public string id { get; set; }
    }

    public class ResultList<T> : ResultInfo
    {
        public IList<T> List { get; set; }
    }

    public class ResultInfo<T> : ResultInfo
    {
        /// <summary>
        /// Still runs the base constructor, so Success is true and the messages are empty while
        /// Result stays at the default for T.
        /// </summary>
        public ResultInfo()
        {
        }

        /// <summary>
        /// The explicit flag overrides the base default: new ResultInfo&lt;int&gt;(5, false) gives
        /// Result 5, Success false and empty messages.
        /// </summary>
        public ResultInfo(T result, bool success = true)
        {
            Success = success;
            Result = result;
        }

        public T Result { get; set; }
    }

    public class IdNameResultInfo : ResultInfo
    {
        public IList<IdName> nameList { get; set; }
    }

    public class IdName
    {
        public decimal id { get; set; }
        public string name { get; set; }
    }

    public class GuidNameResultInfo : ResultInfo
    {
        public IList<GuidName> nameList { get; set; }
    }

    public class GuidName
    {
        public string id { get; set; }
        public string name { get; set; }
    }


    /// <summary>
    /// Page size and page number for a paged request.
    /// </summary>
    public class ResultPager
    {
        public int PageSize { get; set; }
        public int Page { get; set; }
    }

    /// <summary>
    /// Session and filter settings for an admin, including rows per page and the machine and group
    /// filter switches.
    /// </summary>
    public class RSession
    {
        public int AdminId { get; set; }
        public int SessionId { get; set; }
        public string FilterName { get; set; }
        public string FilterGroupId { get; set; }
        public decimal FilterViewId { get; set; }
        public int RowsPerPage { get; set; }
        public int UseMachFil { get; set; }
        public int UseGroupFil { get; set; }
    }
}
