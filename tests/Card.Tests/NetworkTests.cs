/*
 * Runs CardCore against ModemStandIn and checks the hardware, network and subscriber systems end
 * to end. Each test sets up modem state, often through the setUp hook before startup, and brings
 * the card to service or just starts it. It then changes the modem or calls a system method and
 * polls the shared data objects with CardRun.Wait until they reflect the change. Friendly names
 * choose the card variant, which decides between unsolicited and polled updates. Some assertions
 * also check the access level the agency reaches.
 */
using System.Collections.Generic;
using System.Linq;
using Gardetix.TeldaLor.Pcsw.Card;
using Xunit;

namespace Card.Tests
{
    /// <summary>Radio, SIM lock, service, signal, attach, operators, PLMN, preferred networks, call forwarding and subscriber data through CardCore and its systems on the stand-in.</summary>
    public class NetworkTests
    {
        [Fact]
        public void RadioFollowsE2cfunAndEnableGsmRadio()
        {
            using (CardRun run = new CardRun().InService())
            {
                RadioData radio = run.Card.Hardware.Radio;
                ServiceData service = run.Card.Network.Service;
                // The function level is changed on the modem side, not by the card. The card must
                // notice, mark the radio off, invalidate service, clear the operator name and drop
                // the agency to RadioOff.
                run.Modem.SetFunction(4, 0);
                CardRun.Wait(() => !radio.IsOn, "radio off");
                Assert.Equal(4, radio.FunctionLevel);
                Assert.False(service.IsValid);
                Assert.Equal(string.Empty, service.LongOperatorName);
                Assert.Equal(AgentAccess.RadioOff, run.Card.Agency.AccessLevel);

                // Turning the radio back on must reach the modem (Cfun 1) and be recorded as
                // LastCfunSent before service returns.
                run.Card.Hardware.EnableGsmRadio(1);
                CardRun.Wait(() => radio.IsOn && run.Modem.Cfun == 1, "radio on");
                Assert.Equal(1, run.Card.LastCfunSent);
                CardRun.Wait(() => service.HasService, "service again");
            }
        }

        [Fact]
        public void RadioGoesOffAndComesBackThroughTheDriver()
        {
            // The PC300 name selects a different card variant, so the radio is switched through
            // DisableGsmRadio and SetFunctionFull. Service may take up to 60 s to return.
            using (CardRun run = new CardRun("MCCI PC300 Modem").InService())
            {
                run.Card.Hardware.DisableGsmRadio();
                CardRun.Wait(() => !run.Card.Hardware.Radio.IsOn && run.Modem.Cfun == 4, "radio off");
                Assert.Equal(4, run.Card.LastCfunSent);
                CardRun.Wait(() => run.Card.Agency.AccessLevel == AgentAccess.RadioOff, "radio off level");
                run.Card.Hardware.SetFunctionFull();
                CardRun.Wait(() => run.Card.Hardware.Radio.IsOn && run.Card.Network.Service.HasService, "radio on and service", 60);
            }
        }

        [Fact]
        public void RefusedCfunWithError272MarksWDisableBlocking()
        {
            using (CardRun run = new CardRun().InService())
            {
                RadioData radio = run.Card.Hardware.Radio;
                // Refused maps a command prefix to the error code the modem answers with; any
                // AT+CFUN= is refused with 272.
                run.Modem.Refused["AT+CFUN="] = 272;
                // UserInitiatedAction is set before the call; the test then expects both the
                // blocking flag and the warning.
                radio.UserInitiatedAction = true;
                run.Card.Hardware.EnableGsmRadio(1);
                CardRun.Wait(() => radio.W_DisableIsBlocking, "W_DISABLE blocking");
                Assert.True(radio.WDisableWarningShowing);
            }
        }

        [Fact]
        public void SimWantingItsPinHoldsTheAgencyLocked()
        {
            // Two PIN retries are configured, and the card is only started, not brought to
            // service, since a SIM PIN blocks service.
            using (CardRun run = new CardRun(setUp: m => { m.PinRequired = true; m.PinRetries = 2; }).Started())
            {
                CardRun.Wait(() => run.Card.Hardware.Lock.Lock == LockType.Sim && run.Card.Hardware.LockRetry.IsValid, "SIM PIN");
                Assert.Equal("SIM PIN", run.Card.Hardware.Lock.LockString);
                Assert.Equal(2, run.Card.Hardware.LockRetry.Chv1);
                // The PUK count is not configured here, so 10 is the modem's default as read back
                // by the card.
                Assert.Equal(10, run.Card.Hardware.LockRetry.Unbl_chv1);
                // Waits 1.5 s to show the agency stays Locked and service stays invalid while the
                // PIN is outstanding.
                System.Threading.Thread.Sleep(1500);
                Assert.Equal(AgentAccess.Locked, run.Card.Agency.AccessLevel);
                Assert.False(run.Card.Network.Service.IsValid);
            }
        }

        [Fact]
        public void WrongPinCostsAnAttemptAndTheRightOneBringsService()
        {
            using (CardRun run = new CardRun(setUp: m => m.PinRequired = true).Started())
            {
                SystemHardware hardware = run.Card.Hardware;
                // With no retry count set, the modem starts at 3 attempts.
                CardRun.Wait(() => hardware.Lock.Lock == LockType.Sim && hardware.LockRetry.Chv1 == 3, "SIM PIN");
                // "0000" is wrong and costs one attempt (3 to 2). The wait also requires the
                // unlock to have finished, so Success and Lock are read after it.
                hardware.UnlockSim("0000");
                CardRun.Wait(() => hardware.LockRetry.Chv1 == 2 && !hardware.Unlock.IsSimUnlocking, "attempt spent");
                Assert.False(hardware.Unlock.Success);
                Assert.Equal(LockType.Sim, hardware.Lock.Lock);

                // "1234" is accepted: the lock becomes Ready, the retry count resets to 3, and
                // startup continues to service.
                hardware.UnlockSim("1234");
                CardRun.Wait(() => hardware.Lock.Lock == LockType.Ready && hardware.Unlock.Success, "unlocked");
                Assert.Equal(3, hardware.LockRetry.Chv1);
                CardRun.Wait(() => run.Card.Network.Service.HasService, "service", 60);
            }
        }

        [Fact]
        public void PukSetsANewPin()
        {
            // Zero PIN retries leaves the SIM asking for the PUK.
            using (CardRun run = new CardRun(setUp: m => { m.PinRequired = true; m.PinRetries = 0; }).Started())
            {
                SystemHardware hardware = run.Card.Hardware;
                CardRun.Wait(() => hardware.Lock.Lock == LockType.Puk, "SIM PUK");
                // The PUK call also sets a new PIN, which the modem stores as "4321".
                hardware.UnlockSimPuk("12345678", "4321");
                CardRun.Wait(() => hardware.Lock.Lock == LockType.Ready && hardware.Unlock.Success, "unlocked");
                Assert.Equal("4321", run.Modem.Pin);
                Assert.Equal(3, hardware.LockRetry.Chv1);
            }
        }

        [Fact]
        public void ServiceGivesRegistrationOperatorNamesPlmnAndTechnology()
        {
            using (CardRun run = new CardRun().InService())
            {
                ServiceData service = run.Card.Network.Service;
                // The short name arrives last, so the wait is on it before the other service
                // fields are read.
                CardRun.Wait(() => service.ShortOperatorName == "Telia", "short name");
                Assert.Equal(RegistrationType.Home, service.Registration);
                Assert.Equal("Telia Mobile", service.LongOperatorName);
                Assert.Equal("24001", service.Plmn);
                Assert.Equal(ServiceType.Hsdpa, service.ServiceType);
                Assert.Equal(AgentAccess.Idle, run.Card.Agency.AccessLevel);
            }
            // With every operator's access technology set to -1, the card must still read both
            // names and the PLMN and report AcT as -1.
            using (CardRun run = new CardRun(setUp: m => m.Operators.ForEach(o => o.Act = -1)).InService())
            {
                CardRun.Wait(() => run.Card.Network.Service.AcT == -1 && run.Card.Network.Service.LongOperatorName == "Telia Mobile", "names without AcT");
                Assert.Equal("24001", run.Card.Network.Service.Plmn);
            }
        }

        [Fact]
        public void UnsolicitedCregChangesRegistrationAndUnregisteredClearsNames()
        {
            // CregMode 2 lets the modem send unsolicited registration lines with location data,
            // which the card reads into LocationAreaCode.
            using (CardRun run = new CardRun(setUp: m => m.CregMode = 2).InService())
            {
                ServiceData service = run.Card.Network.Service;
                run.Modem.SetRegistration(5);
                // Registration value 5 maps to Roaming, and the raw value is kept in
                // unsolCREGvalue.
                CardRun.Wait(() => service.Registration == RegistrationType.Roaming && service.unsolCREGvalue == 5, "roaming");
                Assert.Equal("00C3", service.LocationAreaCode);
                // Value 0 maps to None and removes service.
                run.Modem.SetRegistration(0);
                CardRun.Wait(() => service.Registration == RegistrationType.None && !service.HasService, "unregistered");
            }
        }

        [Fact]
        public void PolledRegistrationLossClearsOperatorNames()
        {
            // On the PC300 variant the registration is set directly without an unsolicited line,
            // so the card must find value 2 (Searching) by polling and clear both operator names.
            using (CardRun run = new CardRun("MCCI PC300 Modem").InService())
            {
                ServiceData service = run.Card.Network.Service;
                CardRun.Wait(() => service.LongOperatorName == "Telia Mobile", "names");
                run.Modem.Registration = 2;
                CardRun.Wait(() => service.Registration == RegistrationType.Searching, "searching");
                Assert.Equal(string.Empty, service.LongOperatorName);
                Assert.Equal(string.Empty, service.ShortOperatorName);
                Assert.False(service.HasService);
            }
        }

        [Fact]
        public void RefusedOperatorQueryLosesTheService()
        {
            using (CardRun run = new CardRun(setUp: m => m.CregMode = 2).InService())
            {
                // Every AT+COPS? is now refused with error 30. Setting registration 1 makes the
                // card query the operator again, which fails.
                run.Modem.Refused["AT+COPS?"] = 30;
                run.Modem.SetRegistration(1);
                CardRun.Wait(() => !run.Card.Network.Service.HasService, "service lost");
                Assert.Equal(ATCmdResult.CmeError, run.Card.Network.Service.LatestATCmdResult);
                // The failed query leaves CmeError as the latest result, and the agency is dropped
                // to NoService.
                CardRun.Wait(() => run.Card.Agency.AccessLevel == AgentAccess.NoService, "no service level");
            }
        }

        [Fact]
        public void SignalFromCindAndUnsolicitedCiev()
        {
            using (CardRun run = new CardRun().InService())
            {
                SignalData signal = run.Card.Network.Signal;
                CardRun.Wait(() => signal.IsValid, "signal");
                Assert.Equal(SignalStrength.ThreeBars, signal.Bars);
                // The new signal values reach the card through an unsolicited indication and move
                // the bars from three to five.
                run.Modem.SetSignal(25, 5);
                CardRun.Wait(() => signal.Bars == SignalStrength.FiveBars, "five bars");
            }
        }

        [Fact]
        public void SignalFollowsCievOnTheCardPutInAfterAnother()
        {
            using (CardRun run = new CardRun("MCCI Dell Wireless 5530 HSPA Mini-Card").InService())
            {
                // Starts on the 5530 name, then swaps in the callback card while removed. After
                // reinsertion the model must be F3507g and signal updates must still follow the
                // unsolicited indication for the new card.
                run.Modem.Remove();
                CardRun.Wait(() => !run.Card.Startup.Inserted.IsInserted, "removal");
                run.Modem.FriendlyName = CardRun.CallbackCard;
                run.Modem.Removed = false;
                CardRun.Wait(() => run.Card.Network.Service.HasService, "service again", 60);
                Assert.Equal(CardModel.F3507g, run.Card.Startup.Identity.Model);
                SignalData signal = run.Card.Network.Signal;
                CardRun.Wait(() => signal.IsValid && signal.Bars == SignalStrength.ThreeBars, "signal");
                run.Modem.SetSignal(25, 5);
                CardRun.Wait(() => signal.Bars == SignalStrength.FiveBars, "five bars");
            }
        }

        [Fact]
        public void SignalFromCsqOnAnAgereCard()
        {
            // This friendly name makes the card identify as Agere, whose signal is read from CSQ:
            // 15 gives -83 dBm, which matches -113 + 2 × 15.
            using (CardRun run = new CardRun("MCCI GC99 F3507g").InService())
            {
                Assert.Equal(CardType.Agere, run.Card.Startup.Identity.Type);
                SignalData signal = run.Card.Network.Signal;
                CardRun.Wait(() => signal.IsValid, "signal");
                Assert.Equal(15, signal.Csq);
                Assert.Equal(-83, signal.Dbm);
            }
        }

        [Fact]
        public void AttachAndDetach()
        {
            using (CardRun run = new CardRun().InService())
            {
                AttachData attach = run.Card.Network.PacketAttach;
                CardRun.Wait(() => attach.IsValid && attach.IsAttached, "attached");
                run.Card.Network.Detach();
                // Both the card's AttachData and the modem's own flag must change, so a card-side
                // state change alone does not pass.
                CardRun.Wait(() => !attach.IsAttached && !run.Modem.Attached, "detached");
                run.Card.Network.Attach();
                CardRun.Wait(() => attach.IsAttached && run.Modem.Attached, "attached again");
            }
        }

        [Fact]
        public void OperatorListAndSetOperator()
        {
            using (CardRun run = new CardRun().InService())
            {
                SystemNetwork network = run.Card.Network;
                network.retrieveOperatorlist(false, 1, run.Card.Hardware.Radio);
                // The modem knows two operators. Entry 1 is the raw field array: status, long
                // name, short name, numeric PLMN and access technology.
                CardRun.Wait(() => network.OperatorList.Count == 2, "operators");
                Assert.Equal(new[] { "1", "Tele2 Sverige", "Tele2", "24007", "2" }, (string[])network.OperatorList[1]);

                // After selecting 24007 the card reports manual selection, and the modem shows
                // that operator with status 2.
                network.SetOperator("AT+COPS=1,2,\"24007\"", false, 1, run.Card.Hardware.Radio);
                CardRun.Wait(() => network.setOperatorFinished, "operator set");
                Assert.True(network.blnManualOperator);
                Assert.Equal(2, run.Modem.Operators[1].Status);

                // The finished flag stays true after the first call, so it is cleared before the
                // second; otherwise the wait would pass at once.
                network.setOperatorFinished = false;
                // An unknown PLMN is refused, and the card does not report manual selection.
                network.SetOperator("AT+COPS=1,2,\"99999\"", false, 1, run.Card.Hardware.Radio);
                CardRun.Wait(() => network.setOperatorFinished, "operator refused");
                Assert.False(network.blnManualOperator);
            }
        }

        [Fact]
        public void PlmnListAndSelectionMode()
        {
            using (CardRun run = new CardRun().InService())
            {
                SystemNetwork network = run.Card.Network;
                network.GetPLMNList();
                CardRun.Wait(() => network.PLMN.PLMNList.Count == 2, "PLMN list");
                // Manual mode 1 on 24007 must be set on the modem and then show up as the serving
                // PLMN.
                network.SetPLMNSelectionMode(1, "24007", 2);
                CardRun.Wait(() => network.PLMNSelection.Mode == 1 && run.Modem.SelectionMode == 1, "manual mode");
                CardRun.Wait(() => network.Service.Plmn == "24007", "new network");
            }
        }

        [Fact]
        public void PreferredNetworksAreReadAndWrittenBack()
        {
            using (CardRun run = new CardRun().InService())
            {
                SystemNetwork network = run.Card.Network;
                PreferredNetworkData pref = network.PreferredNetData;
                network.PopulateCOPNCache();
                // Each step advances PreferredNetworkState: CopnCached after the operator name
                // cache maps numeric codes to names, then PreferredCached after the preferred list
                // is read.
                CardRun.Wait(() => pref.PreferredNetworkState == PrefNetState.CopnCached, "COPN");
                Assert.Equal("Telenor", pref.CopnCache["24008"]);
                network.PopulatePrefNetCache();
                CardRun.Wait(() => pref.PreferredNetworkState == PrefNetState.PreferredCached, "CPOL");
                Assert.Equal(new[] { "24001", "24007" }, pref.PreferredNetworkCache);

                // The cache is edited in place and written back; the modem's list must then hold
                // only "24008".
                pref.PreferredNetworkCache.Clear();
                pref.PreferredNetworkCache.Add("24008");
                network.UpdatePreferredList();
                CardRun.Wait(() => pref.PreferredNetworkState == PrefNetState.Updated, "written");
                Assert.Equal(new List<string> { "24008" }, run.Modem.Preferred);
            }
        }

        [Fact]
        public void CallForwardingIsReadAndSetForEachKind()
        {
            // Forwarding is keyed by reason and then by class; here reason 0, class 1 holds one
            // number, so every other kind reads back as NotActive.
            using (CardRun run = new CardRun(setUp: m => m.Forwarding[0] = new Dictionary<int, string> { { 1, "+46700001" } }).InService())
            {
                ServiceData service = run.Card.Network.Service;
                run.Card.Network.GetCallForward("AT+CCFC=0,2", "AT+CCFC=1,2", "AT+CCFC=2,2", "AT+CCFC=3,2");
                // The not-reachable retrieval finishes last of the four queries, so its flag marks
                // the whole read as done.
                CardRun.Wait(() => service.HasNotReachableCallForwardingRetrieveRoutineReturned, "retrieved");
                Assert.Equal("+46700001", service.CallForwardNumberVoiceAlways);
                Assert.Equal(DivertCallResults.RetrieveSuccess, service.CallForwardResultVoiceAlways);
                Assert.Equal(DivertCallResults.NotActive, service.CallForwardResultFaxAlways);
                Assert.Equal(DivertCallResults.NotActive, service.CallForwardResultVoiceMobileBusy);

                // Each command/number pair sets one kind: voice always disabled; voice busy, no
                // reply and not reachable enabled; then classes 4, 16 and 32 for always.
                run.Card.Network.SetCallForward(
                    "AT+CCFC=0,0", "",
                    "AT+CCFC=1,1,\"+4671\",145,1", "+4671",
                    "AT+CCFC=2,1,\"+4672\",145,1", "+4672",
                    "AT+CCFC=3,1,\"+4673\",145,1", "+4673",
                    "AT+CCFC=0,1,\"+4674\",145,4", "+4674",
                    "AT+CCFC=0,1,\"+4675\",145,16", "+4675",
                    "AT+CCFC=0,1,\"+4676\",145,32", "+4676");
                // The class-32 always setting is the last to finish, so its flag ends the wait.
                CardRun.Wait(() => service.HasDataAsyncAlwaysCallForwardingNumberSetRoutineReturned, "set");
                Assert.Equal(DivertCallResults.DisableSuccess, service.CallForwardResultVoiceAlways);
                Assert.Equal(DivertCallResults.EnableSuccess, service.CallForwardResultVoiceNoReply);
                Assert.Equal("+4673", service.CallForwardNumberVoiceNotReachable);
                Assert.Equal("+4676", service.CallForwardNumberDataAlways);
                // Reason 2, class 1 on the modem now holds the number sent for it.
                Assert.Equal("+4672", run.Modem.Forwarding[2][1]);
            }
        }

        [Fact]
        public void BusyNetworkIsRetriedForCallForwardingThenFails()
        {
            // The modem answers the first six forwarding queries with network busy.
            using (CardRun run = new CardRun(setUp: m => m.ForwardingBusyAnswers = 6).InService())
            {
                ServiceData service = run.Card.Network.Service;
                List<DivertCallResults> seen = new List<DivertCallResults>();
                // Records the voice-always result each time a change is announced, so retries show
                // up as repeated NetworkBusy entries.
                service.DivertCallChanged += (s, e) => seen.Add(service.CallForwardResultVoiceAlways);
                run.Card.Network.GetCallForwardByType("AT+CCFC=0,2", GetCallForwardType.Unconditional);
                // Retries take time, so the wait allows 90 s. The result ends as RetrieveFailure
                // after six sends, with the first five notices NetworkBusy.
                CardRun.Wait(() => service.CallForwardResultVoiceAlways == DivertCallResults.RetrieveFailure, "failure", 90);
                Assert.Equal(Enumerable.Repeat(DivertCallResults.NetworkBusy, 5), seen.Take(5));
                Assert.Equal(6, run.Modem.Commands.Count(c => c == "AT+CCFC=0,2"));
            }
        }

        [Fact]
        public void SubscriberDataIsFetchedAgainForANewCard()
        {
            using (CardRun run = new CardRun().InService())
            {
                SystemSubscriber subscriber = run.Card.Subscriber;
                CardRun.Wait(() => subscriber.Sim.IsValid && subscriber.Network.IsValid, "subscriber");
                Assert.Equal("240011234567890", subscriber.Sim.Imsi);
                Assert.Equal("+46701234567", subscriber.Network.Msisdn);

                // On removal the IMSI is cleared and marked invalid. A different IMSI set before
                // reinsertion must then be read afresh, not served from the old card's data.
                run.Modem.Remove();
                CardRun.Wait(() => subscriber.Sim.Imsi == string.Empty && !subscriber.Sim.IsValid, "cleared");
                run.Modem.Imsi = "240070000000001";
                run.Modem.Removed = false;
                CardRun.Wait(() => subscriber.Sim.Imsi == "240070000000001", "new card");
            }
        }
    }
}
