/*
 * Picks the bank connector for a bank type from the injected set, and falls back to the mock
 * connector when no registered connector claims that type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Talnomex.Backend.Models;

namespace Talnomex.Backend.Services.BankIntegration
{
    public class BankConnectorFactory : IBankConnectorFactory
    {
        private readonly IEnumerable<IBankConnector> _connectors;

        public BankConnectorFactory(IEnumerable<IBankConnector> connectors)
        {
            _connectors = connectors;
        }

        public IBankConnector GetConnector(BankType bankType)
        {
            // FirstOrDefault takes the first match in registration order, so if two connectors
            // report the same SupportedBank, the earlier one always wins.
            var connector = _connectors.FirstOrDefault(c => c.SupportedBank == bankType);
            if (connector == null)
            {
                // Fallback to Mock connector if no matching real connector is registered
                return _connectors.FirstOrDefault(c => c is MockBankConnector)
                    ?? throw new InvalidOperationException($"No connector found for bank type {bankType}");
            }
            return connector;
        }
    }
}
