/*
 * Wraps a ready-made message as a ParseError whose ToString returns it unchanged.
 */
using System;
using Rebex.TlsProxy.Cli;

namespace Rebex.TlsProxy.Config {
    public class LocalizedMessage : ParseError {
        public String Message { get; private set; }

        public LocalizedMessage(String lclMessage) {
            Message = lclMessage;
        }

        public override string ToString() {
            return Message;
        }
    }
}
