extern alias portica;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using portica::Obrotro.Portica;
using portica::Obrotro.Portica.Configuration;
using GinaHost;
using Xunit;

namespace Tests.PorticaIca
{
    /// <summary>
    /// GINA messaging: the master pipe hands session 0 its state machine and pipes (its state from
    /// the GINA's answer to the state query), the session's inbound messages drive the machine, and
    /// outbound messages (auto logon with the encrypted password, lock) reach the session's pipe.
    /// </summary>
    public class GinaMessagingTests
    {
        [DllImport("advapi32", EntryPoint = "SystemFunction041")]
        private static extern uint RtlDecryptMemory(byte[] memory, uint size, uint options);

        private static string State(uint sessionId)
        {
            FieldInfo field = typeof(SessionManager).GetField("m_fsm", BindingFlags.NonPublic | BindingFlags.Instance);
            var fsms = (System.Collections.IDictionary)field.GetValue(Single<SessionManager>.instance);
            lock (fsms)
                return fsms.Contains(sessionId) ? ((IPorticaFsm)fsms[sessionId]).Fsm.GetCurrentStateName() : null;
        }

        private static string StateBecomes(uint sessionId, string state)
        {
            for (int i = 0; i < 200 && State(sessionId) != state; i++)
                Thread.Sleep(25);
            return State(sessionId);
        }

        [Fact]
        public void MasterPipeInboundAndOutboundMessages()
        {
            Assert.True(Single<ConfigurationManager>.instance.Initialize());
            // A PicaSvc that ran in this process before (the PicaSvc collection) left its master pipe and event open.
            CloseMasterPipeAndEvent(Single<GinaManager>.instance);
            GinaManager master = new GinaManager();
            using (Gina gina = new Gina(0))
            {
                Assert.True(master.Initialize());
                try
                {
                    // A GINA that goes away before a whole message leaves the pipe free for the next one.
                    Gina.Exchange("CTX_MASTER_GINA_TO_SVC", @"Global\CTX_MASTER_GINA_TO_SVC_MSG", new byte[0]);
                    // Initialize (0) for session 0 on the console (protocol 0).
                    var initialize = System.Threading.Tasks.Task.Run(() => Gina.Exchange("CTX_MASTER_GINA_TO_SVC", @"Global\CTX_MASTER_GINA_TO_SVC_MSG", new byte[12]));
                    Assert.True(initialize.Wait(20000), "the master pipe does not answer");
                    Assert.NotNull(initialize.Result);
                    Assert.NotNull(gina.WaitFor(7)); // the state query; the answer: logged out
                    Assert.Equal("ConLoggedOut", State(0));

                    // NotifyLogon (0), by a member of the RDP administrators (flag 2).
                    Assert.NotNull(gina.Send(0, "alice", "LAB", 2));
                    Assert.Equal("ConLoggedIn", State(0));
                    string user = null;
                    Assert.Equal(Status.Success, Single<ConfigurationManager>.instance.GetStringValue(ConfigSession.Username, ref user));
                    Assert.Equal("alice", user);
                    Assert.NotNull(gina.Send(5)); // NotifyLock
                    Assert.Equal("ConLocked", StateBecomes(0, "ConLocked"));
                    Assert.NotNull(gina.Send(2)); // NotifyUnlock
                    Assert.Equal("ConLoggedIn", StateBecomes(0, "ConLoggedIn"));

                    // Outbound: lock (2), answered "locked"; auto logon (0) with the password encrypted.
                    gina.Replies[2] = 1;
                    GinaServer server = ((IBizLogicOwner)GetFsm(0)).GinaServer;
                    Assert.True(server.SendLockMessage(false));
                    Assert.NotNull(gina.WaitFor(2));
                    ClientCredentials creds = new ClientCredentials { UserName = "bob", DomainName = "LAB" };
                    char[] password = "s3cret".ToCharArray();
                    Assert.True(creds.SetAndEncryptPassword(ref password));
                    Assert.True(server.SendAutoLogonMessage(9, creds));
                    byte[] logon = gina.WaitFor(0);
                    Assert.Equal(9u, BitConverter.ToUInt32(logon, 4));
                    Assert.Equal("bob", Gina.Text(logon, 12));
                    Assert.Equal("LAB", Gina.Text(logon, 12 + 514));
                    byte[] secret = new byte[528];
                    Array.Copy(logon, 12 + 514 + 514, secret, 0, 528);
                    Assert.NotEqual("s3cret", Encoding.Unicode.GetString(secret, 0, 12));
                    Assert.Equal(0u, RtlDecryptMemory(secret, 528, 1));
                    Assert.Equal("s3cret\0", Encoding.Unicode.GetString(secret, 0, 14));

                    // NotifyLogoff (1) is handled after the reply.
                    Assert.NotNull(gina.Send(1));
                    Assert.Equal("ConLoggedOut", StateBecomes(0, "ConLoggedOut"));

                    // A logon for a session that has no state machine is refused.
                    bool active;
                    Single<SessionManager>.instance.NotifyLogon(4242, "carol", "LAB", 1, false, out active);
                    Assert.False(active);
                }
                finally
                {
                    IPorticaFsm fsm = GetFsm(0);
                    Single<SessionManager>.instance.RemoveFsm(0);
                    if (fsm != null)
                        fsm.Shutdown();
                    master.Shutdown();
                    // The master pipe and its event stay open after Shutdown: close them for the service's own GinaManager.
                    CloseMasterPipeAndEvent(master);
                }
            }
        }

        private static void CloseMasterPipeAndEvent(GinaManager manager)
        {
            foreach (string name in new[] { "m_pipeFromGina", "m_eventPipeControl" })
            {
                var handle = (IDisposable)typeof(GinaManager).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(manager);
                if (handle != null)
                    handle.Dispose();
            }
        }

        private static IPorticaFsm GetFsm(uint sessionId)
        {
            FieldInfo field = typeof(SessionManager).GetField("m_fsm", BindingFlags.NonPublic | BindingFlags.Instance);
            var fsms = (System.Collections.IDictionary)field.GetValue(Single<SessionManager>.instance);
            lock (fsms)
                return fsms.Contains(sessionId) ? (IPorticaFsm)fsms[sessionId] : null;
        }
    }
}
