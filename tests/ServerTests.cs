using System.Reflection;

public class ServerTests
{
    [Fact]
    public void TheStartRunsBothModsByTypePriorityAndPrintsTheTables()
    {
        var output = new StringWriter();
        Console.SetOut(output);

        Assembly.Load("Server").EntryPoint!.Invoke(null, [Array.Empty<string>()]);

        string printed = output.ToString();
        // BlackCore's line must be found and must come before TGC's. If either line is missing,
        // IndexOf gives -1 and the range check fails.
        Assert.InRange(printed.IndexOf("[success] [BlackCore] 모든 컴파일 오류 해결 완료"), 0, printed.IndexOf("[TGC] 엔진 가동!"));
        Assert.Contains("[success] [TGC] 로딩 완료! 에러 없이 깔끔하게!", printed);
        Assert.DoesNotContain("[error]", printed);
        Assert.Contains("\"6570dc0000000000000000b3 Name\": \"TGC 탄창\"", printed);
        Assert.Contains("\"suiteId\": \"6570dc0000000000000000c2\"", printed);
    }
}
