/*
 * Checks that a DataEntity subclass declares typed vars in OnCreateInstance and that SetVarValue
 * converts each given value to the declared type. It also checks that Equals compares var by var
 * and that a double var makes CreateInstance throw.
 */
using System;
using Xunit;

public class DataEntityTests
{
    public class Player : DataEntity
    {
        protected override void OnCreateInstance()
        {
            RegisterVar("level", typeof(int));
            RegisterVar("gold", typeof(long));
            RegisterVar("vip", typeof(bool));
            RegisterVar("login", typeof(DateTime));
            RegisterVar("name", typeof(string));
        }
    }

    public class BadEntity : DataEntity
    {
        protected override void OnCreateInstance()
        {
            RegisterVar("ratio", typeof(double));
        }
    }

    [Fact]
    public void VarsTakeValuesConvertedToTheirType()
    {
        DataEntity player = DataEntity.CreateInstance(typeof(Player));

        // Each set converts: "12" becomes int 12, int 5 becomes long 5L, and int 42 becomes string
        // "42", as the asserts below read back.
        player.SetVarValue("level", "12");
        player.SetVarValue("gold", 5);
        player.SetVarValue("vip", "true");
        player.SetVarValue("login", "2020-01-02 03:04:05");
        player.SetVarValue("name", 42);

        Assert.Equal(12, player.GetVarValue("level"));
        Assert.Equal(5L, player.GetVarValue("gold"));
        Assert.Equal(true, player.GetVarValue("vip"));
        Assert.Equal(new DateTime(2020, 1, 2, 3, 4, 5), player.GetVarValue("login"));
        Assert.Equal("42", player.GetVarValue("name"));
        Assert.Equal(typeof(long), player.GetVarType("gold"));
        // Names come back in registration order.
        Assert.Equal(new[] { "level", "gold", "vip", "login", "name" }, player.GetAllVarNames());
    }

    [Fact]
    public void EqualsComparesVarByVar()
    {
        DataEntity a = DataEntity.CreateInstance(typeof(Player));
        DataEntity b = DataEntity.CreateInstance(typeof(Player));
        Assert.True(a.Equals(b));

        a.SetVarValue("name", "x");
        Assert.False(a.Equals(b));
        b.SetVarValue("name", "x");
        Assert.True(a.Equals(b));

        // Only level differs now, and that alone breaks equality.
        b.SetVarValue("level", 2);
        Assert.False(a.Equals(b));
    }

    [Fact]
    public void AnUnsupportedVarTypeThrows()
    {
        // Assert.Throws matches exactly Exception, not a subclass of it.
        Assert.Throws<Exception>(() => DataEntity.CreateInstance(typeof(BadEntity)));
    }
}
