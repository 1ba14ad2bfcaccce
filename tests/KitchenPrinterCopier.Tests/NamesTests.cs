using System;
using System.Linq;
using Xunit;
using static KitchenPrinterCopier.Tests.NamesTests;

namespace KitchenPrinterCopier.Tests
{
    public class NamesTests
    {
        internal static void Rejects(string messageStart, Action call)
        {
            Assert.StartsWith(messageStart, Assert.ThrowsAny<ArgumentException>(call).Message);
        }

        [Fact]
        public void SuggestionsFollowTheSourceNumber()
        {
            Assert.Equal("KP-", Names.SuggestedPrefix("KP-7"));
            Assert.Equal("12-", Names.SuggestedPrefix("12"));
            Assert.Equal("Bar-", Names.SuggestedPrefix("Bar_ "));
            Assert.Equal("KP-", Names.SuggestedPrefix("--"));
            Assert.Equal(8, Names.SuggestedStart("KP-7"));
            Assert.Equal(2, Names.SuggestedStart("Bar"));
            Assert.Equal(2, Names.SuggestedStart("KP-999999"));
            Assert.Equal(2, Names.SuggestedStart("KP-99999999999"));
        }

        [Fact]
        public void IsReservedMatchesTheSameNumberInTheSameSeries()
        {
            Assert.True(Names.IsReserved("KP-5", new[] { "kp_05" }));
            Assert.True(Names.IsReserved("KP 1", new[] { "KP" }));
            Assert.True(Names.IsReserved("kp-x", new[] { "KP-X" }));
            Assert.False(Names.IsReserved("KP-5", new[] { "KP-6", "KPX-5", "Office5" }));
        }

        [Fact]
        public void PlanResumesAfterTheHighestNumberOfTheSeries()
        {
            Assert.Equal(new[] { "KP-8", "KP-9", "KP-10" }, Names.Plan("KP-", 2, 3, new[] { "KP-1", "kp_7", "Office 30" }));
            Assert.Equal(new[] { "KP-20", "KP-21" }, Names.Plan("KP-", 20, 2, new[] { "KP-7" }));
        }

        [Fact]
        public void PlanRejectsWhatCannotBeNumbered()
        {
            Rejects("Enter a name prefix", () => Names.Plan(" ", 1, 1, new string[0]));
            Rejects("Choose between 1 and 100", () => Names.Plan("KP-", 1, 101, new string[0]));
            Rejects("Choose a starting number", () => Names.Plan("KP-", 0, 1, new string[0]));
            Rejects("No more numbers", () => Names.Plan("KP-", 999999, 2, new string[0]));
            Rejects("No more numbers", () => Names.Plan("KP-", 2, 1, new[] { "KP-999999" }));
            Rejects("Use a shorter name without slashes", () => Names.Plan("KP/", 1, 1, new string[0]));
        }

        [Fact]
        public void ValidateAndValidateShareRejectUnusableNames()
        {
            Rejects("Use a name without leading", () => Names.Validate(" KP-1"));
            Rejects("Use a shorter name", () => Names.Validate("KP,1"));
            Rejects("Use a shorter name", () => Names.Validate("KP\t1"));
            Rejects("Use a shorter name", () => Names.Validate(new string('a', 221)));
            Names.Validate(new string('a', 220));
            Rejects("Shared printer names", () => Names.ValidateShare("KP*1"));
            Rejects("Shared printer names", () => Names.ValidateShare("KP-1."));
            Rejects("Shared printer names", () => Names.ValidateShare(new string('a', 81)));
            Rejects("Use a shorter name", () => Names.ValidateShare("KP\\1"));
            Names.ValidateShare(new string('a', 80));
        }
    }

    public class PortRulesTests
    {
        [Fact]
        public void PlanPortsMakesUniqueLegalNames()
        {
            Assert.Equal(new[] { "KP_2_TCP_2", "KP-3_TCP" }, NetworkPlan.PlanPorts(new[] { "KP:2", "KP-3" }, new[] { "kp_2_tcp" }));
            Assert.Equal(new string('a', 48) + "_TCP", NetworkPlan.PlanPorts(new[] { new string('a', 60) }, new string[0]).Single());
            Assert.Equal(new string('a', 47) + "_TCP", NetworkPlan.PlanPorts(new[] { new string('a', 47) + "\U0001F600b" }, new string[0]).Single());
            Rejects("Use a shorter name", () => NetworkPlan.PlanPorts(new[] { "KP,2" }, new string[0]));
        }

        [Fact]
        public void SettingsValidateRejectsUnusableDestinations()
        {
            Rejects("Enter the printer IP", () => new TcpPortSettings().Validate());
            Rejects("Use an IP address or hostname of at most 48", () => new TcpPortSettings { Host = " kitchen" }.Validate());
            foreach (string host in new[] { "10.1", "1.2.3", "0.1.2.3", "224.0.0.1", "::1" })
                Rejects("Enter a regular IPv4", () => new TcpPortSettings { Host = host }.Validate());
            foreach (string host in new[] { "kitchen.local:9100", "http://kitchen", "999.1.1.1" })
                Rejects("Enter only a printer IP", () => new TcpPortSettings { Host = host }.Validate());
            Rejects("Only RAW and LPR", () => new TcpPortSettings { Host = "kitchen", Protocol = 3 }.Validate());
            Rejects("The TCP port number", () => new TcpPortSettings { Host = "kitchen", PortNumber = 0 }.Validate());
            Rejects("The source port has unsupported", () => new TcpPortSettings { Host = "kitchen", Community = new string('c', 33) }.Validate());
            Rejects("An LPR port needs", () => new TcpPortSettings { Host = "kitchen", Protocol = 2 }.Validate());
            new TcpPortSettings { Host = "kitchen-2.example", Protocol = 2, Queue = "lp", PortNumber = 0 }.Validate();
            new TcpPortSettings { Host = "198.51.100.7" }.Validate();
        }

        [Fact]
        public void MatchesComparesOnlyTheFieldsInUse()
        {
            TcpPortSettings raw = new TcpPortSettings { Host = "Kitchen", Queue = "ignored", Community = "ignored" };
            Assert.True(raw.Matches(new TcpPortSettings { Host = "kitchen" }));
            Assert.False(raw.Matches(new TcpPortSettings { Host = "kitchen", PortNumber = 9101 }));
            Assert.False(raw.Matches(new TcpPortSettings { Host = "kitchen", SnmpEnabled = true }));
            Assert.False(new TcpPortSettings { Host = "k", Protocol = 2, Queue = "a" }.Matches(new TcpPortSettings { Host = "k", Protocol = 2, Queue = "b" }));
            Assert.False(raw.Matches(null));
        }

        [Fact]
        public void PlanValidateRejectsStaleOrTakenPorts()
        {
            Rejects("Missing TCP/IP settings", () => new NetworkPlan().Validate(0, new string[0]));
            Rejects("Enter the printer IP", () => new NetworkPlan { Settings = new TcpPortSettings() }.Validate(0, new string[0]));
            NetworkPlan plan = new NetworkPlan { Settings = new TcpPortSettings { Host = "kitchen" }, Ports = { "KP-2_TCP", "KP-3_TCP" } };
            Rejects("The port preview is incomplete", () => plan.Validate(3, new string[0]));
            Assert.StartsWith("Port KP-3_TCP is already in use", Assert.Throws<InvalidOperationException>(() => plan.Validate(2, new[] { "kp-3_tcp" })).Message);
            plan.Validate(2, new[] { "LPT1:" });
            plan.Ports[1] = "KP-2_TCP";
            Assert.StartsWith("Port KP-2_TCP is already in use", Assert.Throws<InvalidOperationException>(() => plan.Validate(2, new string[0])).Message);
            plan.Ports[1] = "KP/3";
            Rejects("Use a TCP/IP port name", () => plan.Validate(2, new string[0]));
        }
    }
}
