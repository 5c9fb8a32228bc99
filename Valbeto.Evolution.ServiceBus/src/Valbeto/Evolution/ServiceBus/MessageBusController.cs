/*
 * Turns raw connection signals into an ordered series of callbacks around a four-state ring:
 * Disconnected, Connecting, Connected, Disconnecting. Each public call goes through TransitionTo.
 * TransitionTo ignores repeats and fills in a skipped predecessor state by recursing on
 * Rotate(state, -1). Only then does it fire the target's callback and record the new state. A
 * fault flag is set by Faulted and cleared by Connected or Received. While it is set, the
 * Connecting and Disconnected callbacks are not raised.
 */
using System;
using Valbeto.Evolution.Extensibility.Sockets.Version2;

namespace Valbeto.Evolution.ServiceBus
{
    internal class MessageBusController : IMessageBusController
    {
        #region IMessageBusController implementation

        public MessageBusController(
            Action onConnecting,
            Action onConnected,
            Action onDisconnecting,
            Action onDisconnected,
            Action<string> onReceived,
            Action<Exception> onFaulted)
        {
            this._onConnecting = onConnecting;
            this._onConnected = onConnected;
            this._onDisconnecting = onDisconnecting;
            this._onDisconnected = onDisconnected;
            this._onReceived = onReceived;
            this._onFaulted = onFaulted;
        }

        public void Connecting()
        {
            this.TransitionTo(MessageBusControllerState.Connecting);
        }

        public void Connected()
        {
            this.TransitionTo(MessageBusControllerState.Connected);
        }

        public void Disconnecting()
        {
            this.TransitionTo(MessageBusControllerState.Disconnecting);
        }

        public void Disconnected()
        {
            this.TransitionTo(MessageBusControllerState.Disconnected);
        }

        /// <summary>
        /// Reports the exception first, then jumps straight to Disconnected without a Disconnecting
        /// step. The flag is set only afterwards, so the first fault still raises onDisconnected.
        /// Later faults do not, until a connect or receive clears the flag.
        /// </summary>
        public void Faulted(Exception ex = null)
        {
            this._onFaulted?.Invoke(ex);
            this.TransitionTo(MessageBusControllerState.Disconnected, false);
            this._isFaulted = true;
        }

        /// <summary>
        /// The flag is cleared before transitioning. A message arriving while Disconnected
        /// therefore raises onConnecting and then onConnected before onReceived.
        /// </summary>
        public void Received(string data)
        {
            this._isFaulted = false;
            this.TransitionTo(MessageBusControllerState.Connected);
            this._onReceived?.Invoke(data);
        }

        #endregion

        /// <summary>
        /// Steps a state around the four-value ring. The C# remainder keeps the dividend's sign, so
        /// -1 % 4 is -1, which becomes a forward step of 3. For example, Rotate(Connecting, -1)
        /// gives (1 + 3) % 4 = 0, Disconnected.
        /// </summary>
        private MessageBusControllerState Rotate(MessageBusControllerState state, int rotation)
        {
            int normalizedRotation = rotation % 4;
            if (normalizedRotation < 0)
            {
                return Rotate(state, 4 + normalizedRotation);
            }
            return (MessageBusControllerState)(((int)state + normalizedRotation) % 4);
        }

        /// <summary>
        /// Predecessor callbacks run before the target's callback. _currentState is written only at
        /// the end, so nested calls still compare against the old state.
        /// </summary>
        private void TransitionTo(
            MessageBusControllerState toState,
            bool tweenStates = true)
        {
            if (this._disposed)
            {
                return;
            }

            if (toState == this._currentState)
            {
                return;
            }

            switch (toState)
            {
                case MessageBusControllerState.Connecting:
                    // A connecting signal arriving after Connected is ignored rather than moving
                    // the ring backwards.
                    if (this._currentState == MessageBusControllerState.Connected)
                    {
                        return;
                    }
                    // From Disconnecting, the predecessor is Disconnected, so onDisconnected fires
                    // before onConnecting.
                    if (tweenStates)
                    {
                        this.TransitionTo(Rotate(toState, -1));
                    }
                    if (!this._isFaulted)
                    {
                        this._onConnecting?.Invoke();
                    }

                    break;

                case MessageBusControllerState.Connected:
                    // From Disconnected, this moves to Connecting first. Connecting's own
                    // predecessor, Disconnected, is already current and returns at once. The
                    // result is onConnecting, then onConnected.
                    if (tweenStates)
                    {
                        this.TransitionTo(Rotate(toState, -1));
                    }
                    this._onConnected?.Invoke();
                    // The fault flag is cleared after onConnected here, whereas Received clears it
                    // before transitioning.
                    this._isFaulted = false;

                    break;

                case MessageBusControllerState.Disconnecting:
                    if (this._currentState == MessageBusControllerState.Disconnected)
                    {
                        return;
                    }
                    if (tweenStates)
                    {
                        // Rotate yields Connected (2), which fails the check against Disconnecting
                        // (3). So Disconnecting is entered without an intermediate step.
                        MessageBusControllerState rotatedState = Rotate(toState, -1);
                        if (rotatedState >= MessageBusControllerState.Disconnecting)
                        {
                            this.TransitionTo(rotatedState);
                        }
                    }
                    if (!this._isFaulted)
                    {
                        this._onDisconnecting?.Invoke();
                    }

                    break;

                case MessageBusControllerState.Disconnected:
                    if (tweenStates)
                    {
                        // The predecessor Disconnecting (3) passes the check, so from Connected or
                        // Connecting, onDisconnecting is raised before onDisconnected.
                        MessageBusControllerState rotatedState = Rotate(toState, -1);
                        if (rotatedState >= MessageBusControllerState.Connected)
                        {
                            this.TransitionTo(rotatedState);
                        }
                    }
                    if (!this._isFaulted)
                    {
                        this._onDisconnected?.Invoke();
                    }

                    break;
            }

            this._currentState = toState;
        }

        /// <summary>
        /// Starts Disconnected, so the first Connected or Received also raises onConnecting.
        /// </summary>
        private MessageBusControllerState _currentState = MessageBusControllerState.Disconnected;
        private readonly Action _onConnecting;
        private readonly Action _onConnected;
        private readonly Action _onDisconnecting;
        private readonly Action _onDisconnected;
        private readonly Action<string> _onReceived;
        private readonly Action<Exception> _onFaulted;
        private bool _disposed;
        private bool _isFaulted;

        /// <summary>
        /// Rotate depends on exactly four values numbered 0 to 3 in ring order.
        /// </summary>
        private enum MessageBusControllerState : int
        {
            Disconnected = 0,
            Connecting = 1,
            Connected = 2,
            Disconnecting = 3
        }
    }
}
