/*
 * Runs queued steps one at a time. Each step gets this Await and must call Done to start the next
 * one, so asynchronous work such as an Ajax reply or a click in a popup can resume the chain.
 * Commit starts the chain and records a parent, whose Done is called once this chain runs out of
 * steps. Throw stops the chain and sends the error to the named handler, else to the parent, else
 * to the log. Result carries a value from one step to the next.
 */
using System;
using System.Collections.Generic;
using Support.Classes;

namespace Awaiter {
    /// <summary>A chain of steps, each waiting for the one before it to be Done.</summary>
    public class Await {
        public static readonly Await AsyncAw = new Await();

        readonly List<Action> _steps = new List<Action>();
        Action<Await> _handler;
        string _handlerName;
        Await _parent;
        int _next;

        public object Result;
        public string Error;

        public Await AddAw<T>(Action<Await, T> fn, T arg) {
            // The step runs only when Done reaches it, and fn itself must call Done or Throw, else
            // the chain stalls here.
            _steps.Add(() => fn(this, arg));
            return this;
        }

        public Await AddDx(Action<Await> fn) {
            // Unlike AddAw, the step calls Done itself after fn returns, for work that finishes
            // synchronously.
            _steps.Add(() => {
                fn(this);
                Done();
            });
            return this;
        }

        public Await HandleDl(string name, Action<Await> handler) {
            _handlerName = name;
            _handler = handler;
            return this;
        }

        public void Commit() {
            Commit(null);
        }

        public void Commit(Await parent) {
            _parent = parent;
            Done();
        }

        public void Done() {
            if (_next < _steps.Count) {
                try {
                    // The index advances before the step runs, so a step that calls Done
                    // synchronously starts the next step, not itself again.
                    _steps[_next++]();
                } catch (Exception ex) {
                    Throw(ex.Message);
                }
            } else if (_parent != null) {
                var parent = _parent;
                // Cleared before the call, so a second Done at the end of the chain does not
                // resume the parent twice.
                _parent = null;
                parent.Done();
            }
        }

        /// <summary>Ends the chain with an error, for its handler, else its parent.</summary>
        public void Throw(string error) {
            // Moving the index to the end makes any later Done skip the remaining steps and go
            // straight to the parent.
            _next = _steps.Count;
            // With handler name Save and error timeout, Error becomes "Save: timeout", and a
            // parent receives that prefixed text.
            Error = _handlerName == null ? error : _handlerName + ": " + error;
            if (_handler != null) _handler(this);
            else if (_parent != null) _parent.Throw(Error);
            else Inform.Error(Error);
        }

        public static void RethrowAw(Await aw) {
            // Forwards Error as already prefixed, so a parent with its own handler name adds its
            // prefix in front.
            if (aw._parent != null) aw._parent.Throw(aw.Error);
            else Inform.Error(aw.Error);
        }

        /// <summary>Ends the chain unless Result equals the value.</summary>
        public static void RequireResultAw(Await aw, bool value) {
            // Equals compares against a boxed bool, so a Result of true passes and null or false
            // ends the chain. Done then resumes the parent, if there is one.
            if (!Equals(aw.Result, value)) aw._next = aw._steps.Count;
            aw.Done();
        }
    }
}
