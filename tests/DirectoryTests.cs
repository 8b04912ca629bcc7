using System;
using GalvoRix;
using Xunit;

/// <summary>
/// Against the sample directory that stubs/directory.sh starts.
/// </summary>
public class DirectoryTests
{
    /// <summary>
    /// This is the directory that stubs/directory.sh starts, on port 3890.
    /// </summary>
    const string Path = "LDAP://127.0.0.1:3890/DC=example,DC=com";
    const string Admin = "CN=admin,DC=example,DC=com";

    static string[] Groups(string login, string password = "secret")
    {
        // GetADGroups looks up the signed-in user, so the sign-in must come first.
        PartTests.SignIn(login);
        return ArkContext.Instance.GetADGroups(null, Path, Admin, password);
    }

    [Fact]
    public void GroupsOfTheCurrentUser()
    {
        // The groups come back in the order the directory gives them.
        Assert.Equal(new[] { "Sales", "Managers" }, Groups("DOM\\jdoe"));
        // A user without groups and an unknown user both give an empty list rather than an
        // exception.
        Assert.Empty(Groups("DOM\\asmith"));
        Assert.Empty(Groups("DOM\\nobody"));
    }

    [Fact]
    public void WrongPasswordThrows()
    {
        Assert.ThrowsAny<Exception>(() => Groups("DOM\\jdoe", "wrong"));
    }

    [Fact]
    public void SimpleADMatchesAGroupOfTheUser()
    {
        PartTests.SignIn("DOM\\jdoe");
        // Directory group names match case-insensitively: "SALES" finds "Sales".
        PartTests.Probe part = new PartTests.Probe { ConditionType = BrideRio.ConditionTypeEnum.SimpleAD, ADPath = Path, ADUsername = Admin, ADPassword = "secret", SimpleCondADGroup = "SALES" };
        Assert.True(part.Decide());
        part.SimpleCondADGroup = "Support";
        Assert.False(part.Decide());
    }

    [Fact]
    public void AdvancedMixesDirectoryAndSharePointGroups()
    {
        UserFilter filter = new UserFilter();
        // adgroup and spgroup can be mixed in one condition, and both match without regard to
        // case.
        filter.ParseXML("<and><adgroup>managers</adgroup><not><spgroup>visitors</spgroup></not></and>");
        PartTests.SignIn("DOM\\jdoe", "Members");
        Assert.True(filter.IsTrue(Path, Admin, "secret"));
        PartTests.SignIn("DOM\\jdoe", "Visitors");
        Assert.False(filter.IsTrue(Path, Admin, "secret"));
    }
}
