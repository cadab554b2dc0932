/*
 * Plain data shapes for a question record and its answer, with property names kept in the
 * camelCase of their JSON form. Epiquestion holds the question text, its type as both a number and
 * a string, a list of choices, a nested Useranswer, and record keys, flags and timestamps. The two
 * Keysasdictionary classes declare no members.
 */
using System;

namespace ExtensionsCore
{
    public class Keysasdictionary
    {
    }

    public class Epiquestion
    {
        public string questionText { get; set; }
        public int type { get; set; }
        public string typeString { get; set; }
        public string[] selectDataSource { get; set; }
        public Useranswer userAnswer { get; set; }
        public bool isRequired { get; set; }
        public string stateCode { get; set; }
        public string display { get; set; }
        public int index { get; set; }
        public string answerString { get; set; }
        public string clientKey { get; set; }
        public string id { get; set; }
        public string entityRecordType { get; set; }
        /// <summary>
        /// Properties typed object accept whatever value a deserializer gives them, because no
        /// shape is fixed here.
        /// </summary>
        public object coreVersion { get; set; }
        public bool isDirty { get; set; }
        public bool needsReSynced { get; set; }
        public object modelKey { get; set; }
        public string key { get; set; }
        /// <summary>
        /// DateTime is a value type, so each of these three holds DateTime.MinValue until it is
        /// set.
        /// </summary>
        public DateTime stamp { get; set; }
        public DateTime hotDate { get; set; }
        public DateTime creationDate { get; set; }
        public string systemgeneratedlimsKey { get; set; }
        public string limsKey { get; set; }
        public object createdByKey { get; set; }
        public object createdByName { get; set; }
        /// <summary>
        /// Keysasdictionary1 declares no members, so any entries in this value have no property to
        /// land in.
        /// </summary>
        public Keysasdictionary1 keysAsDictionary { get; set; }
        public object prefix { get; set; }
        public string keyEncoded { get; set; }
        public int commentsCount { get; set; }
        public bool hasErrors { get; set; }
        public object errors { get; set; }
        public string batchKey { get; set; }
        public bool hasPendingUpdate { get; set; }
    }

    public class Useranswer
    {
        /// <summary>
        /// The answer can be set in several forms side by side: option, date, free text, a list of
        /// values and a single value.
        /// </summary>
        public object option { get; set; }
        public object date { get; set; }
        public string text { get; set; }
        public string[] values { get; set; }
        public string value { get; set; }
    }

    public class Keysasdictionary1
    {
    }
}
