// Stand-in for the AV engine's session tokens (AMRT): a feature asks for one on the scanner queue
// before it uses the engine (tune-up: Tuneup/SubTypeGetPCMaticToken) and releases it afterwards
// (SubTypeReleasePCMaticToken). The answer is the request with a new token and a success code
// (WSA.WSAOperationReturnedValue), on the request's channel.
using System;
using System.Collections.Generic;
using Jalvivik.Common;
using Jalvivik.ObjectModule;

namespace Jalvivik.Stubs.AvEngine
{
    public static partial class AvEngineStub
    {
        private static readonly HashSet<string> _sessionTokens = new HashSet<string>();

        private static void _onGetSessionToken(GenericPacket request)
        {
            string token = Guid.NewGuid().ToString("N");
            lock (_sessionTokens)
            {
                _sessionTokens.Add(token);
            }

            var answer = new GenericPacket(request.ToJson());
            answer.AddIntValue(Protocol.WSA.WSAOperationReturnedValue, (int)Marshaling.WSABridgeAPIs.WSABridgeRetCode.ERROR_SUCCESS);
            answer.AddIntValue(Protocol.WSA.WSAReturnedMessageID, 0);
            answer.AddValue("token", token);
            _send(answer, true);
        }

        private static void _onReleaseSessionToken(GenericPacket request)
        {
            bool released;
            lock (_sessionTokens)
            {
                released = _sessionTokens.Remove(request.GetValue("token", ""));
            }

            Logger.Instance.Trace($"AvEngineStub - session token released:{released}");
        }
    }
}
