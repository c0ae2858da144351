/*
 * Describes an error payload: a list of entries, each holding only a message string.
 */
using System.Collections.Generic;

namespace ServiceAPI.Moadian.Helpers.DTO
{
    public class MyData
    {
        public List<MyError> error { get; set; }
    }

    public class MyError
    {
        public string message { get; set; }
    }
}
