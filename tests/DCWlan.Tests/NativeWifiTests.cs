/*
 * Runs the WLAN interface tests against adapters and networks that the manager reads from the air
 * file, with the supplicant flag turned off for each test. Each test has TestAir write a fresh air
 * and remember the GUID it returns. Open then builds the single manager, picks the adapter with
 * that GUID and copies every event the interface raises into the shared list. Assertions read
 * either the interface's state or the order and text of those events.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Threading;
using System.Xml.Linq;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security.Cryptography;
using Pritebex.DCWlan;
using Xunit;

namespace DCWlan.Tests
{
    /// <summary>
    /// xUnit makes a new instance for every test, so the constructor and Dispose run around each
    /// test.
    /// </summary>
    public class NativeWifiTests : IDisposable
    {
        /// <summary>
        /// Only one manager may live at a time, because a second constructor throws. Dispose
        /// releases this one so that the next test can construct its own.
        /// </summary>
        DCAdaptersManager manager;
        /// <summary>
        /// The handler attached in Open fills this list. Tests compare the order of event types or
        /// read the last description.
        /// </summary>
        List<DCEventArgs> events = new List<DCEventArgs>();

        public NativeWifiTests()
        {
            // The flag is static, so turning it off here affects every interface made during the
            // test. With it off, EnableP2PMode returns null, as the Wi-Fi Direct tests show.
            DCWlanVInterface.wpaSupplicantEnabled = false;
        }

        public void Dispose()
        {
            if (manager != null)
                manager.Dispose();
            // The flag is set back to true because it outlives this instance, and the Wi-Fi Direct
            // fixture expects it on.
            DCWlanVInterface.wpaSupplicantEnabled = true;
        }

        DCWlanVInterface Open(Guid g)
        {
            // Open must follow TestAir.Write. Otherwise Single finds no adapter with the GUID and
            // throws.
            manager = new DCAdaptersManager();
            DCWlanVInterface wlan = manager.wlanAdapters.Single(a => a.guid == g).wlanInterface;
            // The handler is attached before any call, so the list receives every event that
            // ApplyProfile raises.
            wlan.ProcessEvent += (s, e) => events.Add(e);
            return wlan;
        }

        /// <summary>
        /// Builds a WPA2-PSK/AES profile for HomeNet, the secured network of the sample air. Only
        /// the key decides the outcome: "secret123" connects and "wrongkey1" fails. The method is
        /// internal static so the Wi-Fi Direct tests can reuse it.
        /// </summary>
        internal static DCProfile Profile(string name, string key)
        {
            DCProfile p = new DCProfile();
            p.profileName = name;
            p.ssid = "HomeNet";
            p.authentication = DCAuthMethod.DC_Auth_WPA2PSK;
            p.encryption = DCEncryptionMethod.DC_Encrypt_AES;
            p.wpapsk = key;
            return p;
        }

        [Fact]
        public void ManagerListsTheAirsAdaptersAndIsOneAtATime()
        {
            Guid g = TestAir.Write();
            manager = new DCAdaptersManager();

            DCAdapter a = manager.wlanAdapters.Single();
            Assert.Equal("Simulated WLAN Adapter", a.name);
            Assert.Equal(g, a.guid);
            Assert.Equal(g, a.wlanInterface.dcAdapterGuid);
            Assert.Equal(g, manager.m_adapters.Single().guid);
            // While the first manager is alive, constructing another throws DCException.
            Assert.Throws<DCException>(() => new DCAdaptersManager());
            // The refused manager leaves the first one working.
            a.wlanInterface.ScanNetwork();
            // Two is the number of networks in the sample air, HomeNet and Cafe.
            Assert.Equal(2, a.wlanInterface.GetNetworkList().Length);

            manager.Dispose();
            manager = new DCAdaptersManager();
            Assert.Single(manager.wlanAdapters);

            // A manager made through a designer's container lists them as well.
            manager.Dispose();
            manager = new DCAdaptersManager(new System.ComponentModel.Container());
            Assert.Single(manager.wlanAdapters);
        }

        [Fact]
        public void AdapterArrivalAndRemovalReachTheManager()
        {
            Guid g = TestAir.Write();
            Guid second = Guid.NewGuid();
            manager = new DCAdaptersManager();
            List<DCEventArgs> seen = new List<DCEventArgs>();
            manager.BroadcastEvent += (s, e) => seen.Add(e);

            XDocument air = TestAir.Current();
            // The copy keeps every attribute of the sample adapter but takes the second GUID, so
            // the air now holds two adapters.
            XElement copy = new XElement(air.Root.Element("adapter"));
            copy.SetAttributeValue("guid", second);
            // AddFirst places the copy ahead of the original, which decides which adapter the
            // removal below takes out.
            air.Root.AddFirst(copy);
            TestAir.Save(air);
            // The arrival can be reported after Save returns, so the test polls for up to 5000 ms
            // instead of checking once.
            Assert.True(SpinWait.SpinUntil(() => seen.Count == 1, 5000));
            Assert.Equal(DCEventType.DC_Event_AdapterArrival, seen.Single().type);
            // The description is the GUID in "B" format, which wraps it in braces.
            Assert.Equal(second.ToString("B"), seen.Single().description);
            // Without a dispatcher the event is raised directly, and the list stays.
            Assert.Single(manager.wlanAdapters);

            // The copy was added first, so this removes the second adapter rather than the listed
            // one, and raises the removal event.
            air.Root.Elements("adapter").First().Remove();
            TestAir.Save(air);
            Assert.True(SpinWait.SpinUntil(() => seen.Count == 2, 5000));
            Assert.Equal(DCEventType.DC_Event_AdapterRemove, seen.Last().type);
        }

        [Fact]
        public void WithADispatcherTheAdapterListFollowsTheAir()
        {
            Guid g = TestAir.Write();
            Guid second = Guid.NewGuid();
            // The dispatcher thread writes this and the test reads it after Join, and Join orders
            // the write before the read.
            List<Guid> listed = null;
            Thread t = new Thread(() =>
            {
                // A dispatcher is created for this thread before the manager is constructed on it.
                Dispatcher ui = Dispatcher.CurrentDispatcher;
                using (DCAdaptersManager m = new DCAdaptersManager())
                {
                    m.BroadcastEvent += (s, e) =>
                    {
                        if (e.type == DCEventType.DC_Event_AdapterArrival)
                        {
                            // The list read inside the arrival handler already holds the new
                            // adapter. BeginInvokeShutdown then ends Dispatcher.Run below.
                            listed = m.wlanAdapters.Select(a => a.guid).ToList();
                            ui.BeginInvokeShutdown(DispatcherPriority.Normal);
                        }
                    };
                    XDocument air = TestAir.Current();
                    XElement copy = new XElement(air.Root.Element("adapter"));
                    copy.SetAttributeValue("guid", second);
                    // Add appends the copy, so the expected order is the original GUID followed by
                    // the second.
                    air.Root.Add(copy);
                    TestAir.Save(air);
                    // Pumps this thread's queue until the handler's shutdown request is processed.
                    // If no arrival event comes, it never returns.
                    Dispatcher.Run();
                }
            });
            t.Start();
            // The 20000 ms Join makes a missing event fail the test instead of hanging it.
            Assert.True(t.Join(20000));
            Assert.Equal(new[] { g, second }, listed);
        }
    
        [Fact]
        public void InterfaceReportsTheAdaptersState()
        {
            Guid g = TestAir.Write();
            DCWlanVInterface wlan = Open(g);

            Assert.Equal("Simulated WLAN Adapter", wlan.dcAdapterName);
            Assert.Equal(g, wlan.dcAdapterGuid);
            Assert.Equal(DCMode.DC_Client, wlan.mode);
            Assert.Equal(DCConnectionStatus.DC_Disconnected, wlan.connectionStatus);
            // With no connection, the SSID and BSSID read as empty strings, not null.
            Assert.Equal("", wlan.currentSSID);
            Assert.Equal("", wlan.currentBSSID);
            Assert.False(wlan.SoftAPRunning);
            // The hosted network has its own virtual adapter.
            Assert.NotEqual(Guid.Empty, wlan.dcHostedAdapterGuid);
            Assert.NotEqual(g, wlan.dcHostedAdapterGuid);

            // An adapter disposed twice frees its buffers once.
            WlanAdapter adapter = new WlanAdapter(g);
            adapter.Dispose();
            adapter.Dispose();
        }

        [Fact]
        public void ScanListsOneNetworkPerAirNetwork()
        {
            Guid g = TestAir.Write();
            DCWlanVInterface wlan = Open(g);

            wlan.ScanNetwork();
            DCNetwork[] list = wlan.GetNetworkList();

            Assert.Equal(2, list.Length);
            DCNetwork home = list.Single(n => n.ssid.ssidStr == "HomeNet");
            // These are the HomeNet bytes in the air. The same BSSID reads as "00-aa-bb-cc-dd-01"
            // once connected.
            Assert.Equal(new byte[] { 0x00, 0xAA, 0xBB, 0xCC, 0xDD, 0x01 }, home.bssid);
            // signal has to be cast to DCSignal to reach its strength.
            Assert.Equal(DCSignalStrength.DC_Signal_Excellant, ((DCSignal)home.signal).strength);
            Assert.Equal(DCWirelessBand.DC_DOT11N, home.band);
            Assert.Equal(6u, home.channel);
            Assert.Equal(130, home.rates_mbps.Max());
            Assert.True(home.securityEnabled);
            Assert.Equal(DCAuthMethod.DC_Auth_WPA2PSK, home.authentication);
            Assert.Equal(DCEncryptionMethod.DC_Encrypt_AES, home.encryption);
            DCNetwork cafe = list.Single(n => n.ssid.ssidStr == "Cafe");
            Assert.Equal(DCWirelessBand.DC_DOT11A, cafe.band);
            Assert.Equal(36u, cafe.channel);
            Assert.Equal(DCSignalStrength.DC_Signal_Good, ((DCSignal)cafe.signal).strength);
            // Cafe is the open network, unlike HomeNet.
            Assert.False(cafe.securityEnabled);
        }

        [Fact]
        public void ProfilesAreKeptPerInterface()
        {
            Guid g = TestAir.Write();
            DCWlanVInterface wlan = Open(g);

            wlan.CreateProfile(Profile("Home", "secret123"));
            DCProfile back = wlan.GetProfile("Home");
            Assert.Equal("HomeNet", back.ssid);
            Assert.Equal(DCAuthMethod.DC_Auth_WPA2PSK, back.authentication);
            Assert.Equal(DCEncryptionMethod.DC_Encrypt_AES, back.encryption);
            Assert.Equal("secret123", back.wpapsk);
            // autoConnect comes back true even though Profile never sets it.
            Assert.True(back.autoConnect);

            wlan.RenameProfile("Home", "Home2");
            wlan.CreateProfile(Profile("Other", "otherkey1"));
            // Moves Other to the front of the profile order.
            wlan.SetProfilePosition("Other", 0);
            string xml = wlan.ExportProfile("Home2");
            Assert.Contains("<name>Home2</name>", xml);
            // Importing a profile whose name already exists, with overwrite false, fails with code
            // 183.
            Assert.Equal(183, Assert.Throws<DCException>(() => wlan.ImportProfile(xml, false)).GetErrorCode());
            // With overwrite true, the same name is replaced, and GetProfile returns the new key.
            wlan.ImportProfile(xml.Replace("secret123", "secret456"), true);
            Assert.Equal("secret456", wlan.GetProfile("Home2").wpapsk);
            // A zero window handle is accepted for a profile that exists.
            wlan.EditProfile("Home2", IntPtr.Zero);

            wlan.DeleteProfile("Home2");
            // Every method given the deleted name fails with the same code, 1168.
            Assert.Equal(1168, Assert.Throws<DCException>(() => wlan.GetProfile("Home2")).GetErrorCode());
            Assert.Equal(1168, Assert.Throws<DCException>(() => wlan.DeleteProfile("Home2")).GetErrorCode());
            Assert.Equal(1168, Assert.Throws<DCException>(() => wlan.EditProfile("Home2", IntPtr.Zero)).GetErrorCode());
            Assert.Equal(1168, Assert.Throws<DCException>(() => wlan.SetProfilePosition("Home2", 0)).GetErrorCode());
            // Nothing has connected in this test, so there is no active profile.
            Assert.Null(wlan.GetCurrentActiveProfile());
        }

        [Fact]
        public void ApplyProfileConnectsOnlyWithTheNetworksKey()
        {
            Guid g = TestAir.Write();
            DCWlanVInterface wlan = Open(g);
            wlan.CreateProfile(Profile("Wrong", "wrongkey1"));
            wlan.CreateProfile(Profile("Home", "secret123"));
            DCProfile away = Profile("Away", "secret123");
            // Elsewhere is not among the air's networks, so this profile matches nothing.
            away.ssid = "Elsewhere";
            wlan.CreateProfile(away);

            wlan.ApplyProfile("Wrong");
            // A failed attempt raises exactly two events, start then failure, and no completion.
            Assert.Equal("DC_Event_ConnectionStart DC_Event_ConnectionAttemptFail", string.Join(" ", events.Select(e => e.type)));
            // The description is the profile name plus a hex reason. The wrong key gives 0x2800d,
            // and the unknown SSID below gives 0x2800b.
            Assert.Equal("Wrong (reason 0x2800d)", events.Last().description);
            Assert.Equal(DCConnectionStatus.DC_Disconnected, wlan.connectionStatus);
            wlan.ApplyProfile("Away");
            Assert.Equal("Away (reason 0x2800b)", events.Last().description);

            // The list is cleared so the next assertion sees only the successful attempt's events.
            events.Clear();
            wlan.ApplyProfile("Home");
            Assert.Equal("DC_Event_ConnectionStart DC_Event_ConnectionComplete", string.Join(" ", events.Select(e => e.type)));
            Assert.Equal("Home", events.Last().description);
            Assert.Equal(DCConnectionStatus.DC_Connected, wlan.connectionStatus);
            Assert.Equal("HomeNet", wlan.currentSSID);
            // The scan's bytes 00 AA BB CC DD 01 are shown here as lowercase hex pairs joined by
            // dashes.
            Assert.Equal("00-aa-bb-cc-dd-01", wlan.currentBSSID);
            Assert.Equal(6u, wlan.currentChannel);
            Assert.Equal(DCWirelessBand.DC_DOT11N, wlan.currentBand);
            Assert.Equal("Home", wlan.GetCurrentActiveProfile());

            wlan.Disconnect();
            Assert.Equal(DCConnectionStatus.DC_Disconnected, wlan.connectionStatus);
            // An unknown profile name fails with the same 1168 as a deleted one.
            Assert.Equal(1168, Assert.Throws<DCException>(() => wlan.ApplyProfile("Nothing")).GetErrorCode());

            // A caller's handler that throws keeps no events from another thread.
            DCEventHandler fault = (s, e) => { throw new InvalidOperationException(); };
            wlan.ProcessEvent += fault;
            // The handler's exception reaches the caller of ApplyProfile on this thread.
            Assert.Throws<InvalidOperationException>(() => wlan.ApplyProfile("Home"));
            wlan.ProcessEvent -= fault;
            // Once the throwing handler is removed, a connect from another thread must still
            // finish. The background flag and the 5000 ms Join turn a hang into a failure rather
            // than a stuck run.
            Thread other = new Thread(() => wlan.ApplyProfile("Home")) { IsBackground = true };
            other.Start();
            Assert.True(other.Join(5000));
        }

        [Fact]
        public void RadiosPowerAndAutoConfigFollowTheCaller()
        {
            // Only the hardware radio is off in the air. The software radios start on.
            Guid g = TestAir.Write(air => air.Root.Element("adapter").SetAttributeValue("hardwareRadio", "off"));
            DCWlanVInterface wlan = Open(g);

            DCRadio[] radios = wlan.radios;
            // The adapter has three radios, in this order.
            Assert.Equal("DC_DOT11G DC_DOT11N DC_DOT11A", string.Join(" ", radios.Select(r => r.type)));
            Assert.All(radios, r => Assert.Equal(DCRadioState.DC_Radio_On, r.state));
            Assert.Equal(DCRadioState.DC_Radio_Off, wlan.radioHardware);

            // Index 0 turns all three radios off, and index 1 below turns all three on. The index
            // therefore selects no single radio here.
            wlan.SetSoftwareRadioState(0, DCRadioState.DC_Radio_Off);
            Assert.All(wlan.radios, r => Assert.Equal(DCRadioState.DC_Radio_Off, r.state));
            wlan.SetSoftwareRadioState(1, DCRadioState.DC_Radio_On);
            Assert.All(wlan.radios, r => Assert.Equal(DCRadioState.DC_Radio_On, r.state));
            // Index 7 lies past the three radios and fails with code 87.
            Assert.Equal(87, Assert.Throws<DCException>(() => wlan.SetSoftwareRadioState(7, DCRadioState.DC_Radio_On)).GetErrorCode());

            Assert.Equal(DCPowerSetting.DC_Power_Saving_None, wlan.power);
            wlan.power = DCPowerSetting.DC_Power_Saving_Low;
            Assert.Equal(DCPowerSetting.DC_Power_Saving_Low, wlan.power);
            wlan.power = DCPowerSetting.DC_Power_Saving_High;
            Assert.Equal(DCPowerSetting.DC_Power_Saving_High, wlan.power);

            // Auto configuration starts on and follows the setter.
            Assert.True(wlan.acmControl);
            wlan.acmControl = false;
            Assert.False(wlan.acmControl);
        }

        [Fact]
        public void FirstHostProfileIsTheOneSavedForTheAdapter()
        {
            Guid g = TestAir.Write();
            DCWlanVInterface wlan = Open(g);
            // The GUID is fresh, so no saved host profile exists for it yet and the result is
            // null.
            Assert.Null(wlan.GetFirstHostProfile());

            // A host profile's own key is no fixed default, and one is made from a client profile.
            Assert.NotEqual(new DCHostProfile().wpapsk, new DCHostProfile().wpapsk);
            // The host profile takes its name and SSID from the client profile, as the assertions
            // below show. Its key is then replaced.
            DCHostProfile saved = new DCHostProfile(Profile("MyGroup", "secret123"));
            saved.wpapsk = "grouppass";
            // The file sits under the user's local application data, named P2P followed by the
            // adapter GUID.
            string dir = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + @"\Pritebex\DirectConnect\Profiles";
            Directory.CreateDirectory(dir);
            Action save = () =>
            {
                MemoryStream plain = new MemoryStream();
                new BinaryFormatter().Serialize(plain, saved);
                // The bytes are protected for the current user with the GUID's bytes as entropy.
                // Reading them back below therefore needs that same GUID.
                File.WriteAllBytes(dir + @"\P2P" + g, ProtectedData.Protect(plain.ToArray(), g.ToByteArray(), DataProtectionScope.CurrentUser));
            };
            save();

            DCHostProfile p = wlan.GetFirstHostProfile();
            Assert.Equal("MyGroup", p.profileName);
            Assert.Equal("HomeNet", p.ssid);
            Assert.Equal("grouppass", p.wpapsk);

            // A file over 5000 bytes is read whole.
            saved.profileName = new string('n', 6000);
            save();
            Assert.Equal(saved.profileName, wlan.GetFirstHostProfile().profileName);
        }
    }
}
