/*
 * Defines the result envelope that most models here inherit: a success flag plus user, log and
 * call-stack messages. Its variants add a typed result, an id, a list or a SQL string. ResultPager
 * stands apart and holds only paging values.
 */
using System.Collections.Generic;

namespace Belnetia.RMM.Metrics.Models
{
    public class ResultInfo
    {
        /// <summary>
        /// Starts every result as successful with empty strings. The DefaultValueAttribute marks
        /// below only record these defaults and do not set them.
        /// </summary>
        public ResultInfo()
        {
            Success = true;
            UserMessage = "";
            LogMessage = "";
            CallStack = "";
        }

        [System.ComponentModel.DefaultValueAttribute(true)]
        public bool Success { get; set; }
        [System.ComponentModel.DefaultValueAttribute("")]
        public string UserMessage { get; set; }
        [System.ComponentModel.DefaultValueAttribute("")]
        public string LogMessage { get; set; }
        [System.ComponentModel.DefaultValueAttribute("")]
        public string CallStack { get; set; }

    }

    public class ResultInfo<T> : ResultInfo
    {
        public T Result { get; set; }
    }

    /// <summary>
    /// The id here has no initializer, so it stays null until set.
    /// </summary>
    public class ResultInfoGuid : ResultInfo
    {
        public string id { get; set; }
    }

    public class ResultInfoId : ResultInfo
    {
        /// <summary>
        /// Starts Id as "0" rather than empty.
        /// </summary>
        public ResultInfoId()
        {
            Id = "0";
        }

        public string Id { get; set; }
    }

    public class ResultList<T> : ResultInfo
    {
        public IList<T> List { get; set; }
    }

    public class ResultPager
    {
        public int PageSize { get; set; }
        public int Page { get; set; }
    }

    public class ResultSqlInfo : ResultInfo
    {
        /// <summary>
        /// The base constructor runs first, then ExecSql is set to empty like the other strings.
        /// </summary>
        public ResultSqlInfo()
        {
            ExecSql = "";
        }

        [System.ComponentModel.DefaultValueAttribute("")]
        public string ExecSql { get; set; }
    }
}
