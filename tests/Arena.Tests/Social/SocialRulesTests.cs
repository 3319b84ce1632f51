using Arena.Social;
using Xunit;

namespace Arena.Tests.Social;

public sealed class SocialRulesTests
{
    [Fact]
    public void JsonRoundTripsEveryKindOfValue()
    {
        const string text = "{\"s\":\"a\\\"b\\\\c\\n\\u001e\\u00e7/\",\"n\":-12.5e2,\"i\":464,\"t\":true,\"f\":false,\"z\":null,"
            + "\"l\":[1,[],{}],\"o\":{\"k\":\"Gök_Börü\"}}";
        var value = SocialJson.AsObject(SocialJson.Parse(text))!;
        Assert.Equal("a\"b\\c\n\u001eç/", SocialJson.String(value, "s"));
        Assert.Equal(-1250d, SocialJson.Get(value, "n"));
        Assert.Equal(464, SocialJson.Int(value, "i"));
        Assert.True(SocialJson.Bool(value, "t"));
        Assert.Null(SocialJson.Get(value, "z"));
        Assert.Equal(3, SocialJson.AsList(SocialJson.Get(value, "l")).Count);
        Assert.Equal("Gök_Börü", SocialJson.String(SocialJson.AsObject(SocialJson.Get(value, "o")), "k"));
        // Written text parses back to the same text; the separator never appears raw.
        var written = SocialJson.Write(value);
        Assert.DoesNotContain('\u001e', written);
        Assert.Equal(written, SocialJson.Write(SocialJson.Parse(written)));
        // Tolerant readers: wrong types and a null object give the fallbacks.
        Assert.Equal("x", SocialJson.String(value, "i", "x"));
        Assert.Equal(7, SocialJson.Int(null!, "i", 7));
        Assert.Null(SocialJson.AsObject(SocialJson.Get(value, "l")));
        Assert.Empty(SocialJson.AsList(SocialJson.Get(value, "o")));
    }

    [Theory]
    [InlineData("")]
    [InlineData("{")]
    [InlineData("{\"a\":1,}")]
    [InlineData("[1 2]")]
    [InlineData("{\"a\":01}")]
    [InlineData("\"kapanmayan")]
    [InlineData("\"a\\q\"")]
    [InlineData("tru")]
    [InlineData("{} x")]
    [InlineData("{'a':1}")]
    public void JsonRefusesBadText(string text)
    {
        Assert.Throws<SocialJson.FormatException>(() => SocialJson.Parse(text));
    }

    [Fact]
    public void RanksFollowTheLadder()
    {
        // The viewer's row in SocialSamples: 464 is league 1, division 2, 64 points, "Alp II".
        Assert.Equal((1, 2, 64), (SocialRanks.League(464), SocialRanks.Division(464), SocialRanks.PointsInDivision(464)));
        Assert.Equal("Alp II", SocialRanks.BadgeName(SocialRanks.BadgeOf(464)));
        // The lowest step and the edges of a league.
        Assert.Equal((0, 1, 87, 1), (SocialRanks.League(87), SocialRanks.Division(87), SocialRanks.PointsInDivision(87), SocialRanks.BadgeOf(87)));
        Assert.Equal((0, 3, 99), (SocialRanks.League(299), SocialRanks.Division(299), SocialRanks.PointsInDivision(299)));
        Assert.Equal((1, 1, 0), (SocialRanks.League(300), SocialRanks.Division(300), SocialRanks.PointsInDivision(300)));
        // 1200 and above is the top league (HomeView: league 4 and up), points uncapped, one badge.
        Assert.Equal((3, 3, 99, 12), (SocialRanks.League(1199), SocialRanks.Division(1199), SocialRanks.PointsInDivision(1199), SocialRanks.BadgeOf(1199)));
        Assert.Equal((4, 142, 13), (SocialRanks.League(1342), SocialRanks.PointsInDivision(1342), SocialRanks.BadgeOf(1342)));
        Assert.Equal(SocialRanks.BadgeOf(1200), SocialRanks.BadgeOf(5000));
        Assert.Equal(1, SocialRanks.BadgeOf(-40));
        // Fourteen badges: thirteen placed, 14 the unplaced "Çırak".
        var names = Enumerable.Range(1, 14).Select(SocialRanks.BadgeName).ToList();
        Assert.Equal(14, names.Distinct().Count());
        Assert.Equal("Çırak", names[13]);
        Assert.Equal("Çırak", SocialRanks.BadgeName(0));
    }

    [Fact]
    public void TextsAreTurkish()
    {
        Assert.Equal("Çevrimiçi", SocialText.Status(SocialStatus.Online));
        Assert.Equal("Çevrimdışı", SocialText.Status(SocialStatus.Offline));
        Assert.Equal(8, Enum.GetValues<SocialStatus>().Select(SocialText.Status).Distinct().Count());
        Assert.Equal("45 sn", SocialText.Duration(45));
        Assert.Equal("5 dk", SocialText.Duration(300));
        Assert.Equal("1 dk 15 sn", SocialText.Duration(75));
        Assert.Equal("1 sa 5 dk", SocialText.Duration(3900));
        Assert.Equal("2v2: Yerleştirme 3/5.", SocialText.RankChange(new SocialRank { Mode = "2v2", PlacementGames = 3 }));
        Assert.Equal("Takımın 1. oldu. Yerleştirme bitti, ligin: Alp II.",
            SocialText.RankChange(new SocialRank { Placed = true, Name = "Alp II", Last = new SocialRankChange { TeamPlacement = 1, PlacementFinished = true } }));
        Assert.Equal("-12 puan (maçtan ayrılma cezası). Düştün: Er III.",
            SocialText.RankChange(new SocialRank { Placed = true, Name = "Er III", Last = new SocialRankChange { Delta = -12, Penalized = true, Demoted = true } }));
        Assert.Equal("0 puan. Koruma seni düşmekten kurtardı.",
            SocialText.RankChange(new SocialRank { Placed = true, Last = new SocialRankChange { ShieldUsed = true } }));
        Assert.All(Enum.GetValues<SocialNoticeKind>(), kind => Assert.NotEmpty(SocialText.Notice(new SocialNotice { Kind = kind })));
    }
}
