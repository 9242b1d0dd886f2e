using System;
using System.Drawing;
using System.Threading.Tasks;
using Xunit;

public class MrzTests
{
    private static void AssertStringTableMissing(Exception error)
    {
        Assert.IsType<InvalidOperationException>(error);
        Assert.Contains("string table", error.Message);
    }

    [Fact]
    public async Task ProcessImage_reports_the_worker_failure_to_its_caller()
    {
        // Worker_DoWork needs the hidden tessdata path; the failure must come back through
        // WorkerPlan.Run instead of being rethrown on a thread-pool thread.
        using (Bitmap image = new Bitmap(40, 20))
        {
            AssertStringTableMissing(await Record.ExceptionAsync(() => new OCR().ProcessImage(image)));
        }
    }
}
