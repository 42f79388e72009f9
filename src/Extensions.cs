using System;
using System.IO;

namespace LORLARIA.PiNuxeoAgent {
/// <summary>
/// Stream helpers used by the agent.
/// </summary>
public static class Extensions {
    /// <summary>
    /// Extension method to convert the body of a stream
    /// </summary>
    /// <param name="sm">The stream to be converted to a string</param>
    /// <returns>The converted string</returns>
    public static String ConvertToString(this Stream sm) {
        String str = null;

        // Disposing the reader also closes the stream, so the seek must happen inside the using
        // block.
        using(StreamReader sr = new StreamReader(sm)) {
            // Read the stream and reset the stream
            str = sr.ReadToEnd();
            sm.Seek(0, SeekOrigin.Begin);
        }

        return str;
    }
}
}
