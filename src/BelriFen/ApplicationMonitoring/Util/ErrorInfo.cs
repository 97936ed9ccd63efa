/*
 * Holds a status code, an optional substatus code, two category ids and a category name, all set
 * by the internal constructor and still writable afterwards.
 */
using System;

namespace BelriFen.ApplicationMonitoring.Util
{
    internal class ErrorInfo
    {
        /// <summary>
        /// catId1 and catId2 are stored as ExceptionCategoryId and ExceptionCategoryId2, in that
        /// order.
        /// </summary>
        internal ErrorInfo(int statusCode, int? substatusCode, Guid catId1, Guid catId2, string name)
        {
            this.StatusCode = statusCode;
            this.SubStatusCode = substatusCode;
            this.ExceptionCategoryId = catId1;
            this.ExceptionCategoryId2 = catId2;
            this.ExceptionCategoryName = name;
        }

        public Guid ExceptionCategoryId { get; set; }
        public Guid ExceptionCategoryId2 { get; set; }
        public string ExceptionCategoryName { get; set; }
        public int StatusCode { get; set; }
        public int? SubStatusCode { get; set; }
    }
}
