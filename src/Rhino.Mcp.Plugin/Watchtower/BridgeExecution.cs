/*
 * Keeps a per-thread stack of execution scopes: each BridgeExecution saves the current scope when
 * built and restores it on Dispose, so scopes must be disposed in reverse order of creation on the
 * same thread. A nested scope inherits the document, turn and listener of the scope around it
 * unless it is given its own. DocumentTurn holds a static map from document runtime serial to its
 * owning turn, so Acquire refuses a second turn on a document until the first is disposed.
 * EnsureUndo opens at most one undo record per turn, and Dispose closes it if the document is
 * still open.
 */
using System;
using System.Collections.Generic;
using Rhino;
namespace RhinoElnerio;

// Operation mode and identity for one on-thread mutation.
sealed class BridgeExecution : IDisposable {
    /// <summary>
    /// Thread-static, so each thread sees only the scopes it created itself.
    /// </summary>
    [ThreadStatic] static BridgeExecution _current;
    readonly BridgeExecution _previous;
    readonly RhinoDoc _document;
    internal readonly bool ReadOnly;
    internal readonly string Listener;
    internal readonly DocumentTurn Turn;
    internal static DocumentTurn CurrentTurn => _current?.Turn;
    internal static bool IsReadOnly => _current?.ReadOnly == true;
    internal static string ListenerId => _current?.Listener;
    internal static RhinoDoc Document {
        get {
            // With no scope open this falls back to the active document. A scope bound to document
            // A fails here with DOCUMENT_CHANGED once the user switches to document B.
            RhinoDoc document = _current?._document ?? RhinoDoc.ActiveDoc;
            if (document == null || RhinoDoc.FromRuntimeSerialNumber(document.RuntimeSerialNumber) == null)
                throw new InvalidOperationException(
                "DOCUMENT_CLOSED: The target document is no longer open.");
            if (RhinoDoc.ActiveDoc?.RuntimeSerialNumber != document.RuntimeSerialNumber) throw new InvalidOperationException(
                "DOCUMENT_CHANGED: Refresh document context before continuing.");
            return document;
        }
    }
    internal BridgeExecution(bool readOnly = false, string listener = null,
        RhinoDoc document = null, DocumentTurn turn = null) {
        _previous = _current;
        _document = document ?? _previous?._document
            ?? RhinoDoc.ActiveDoc;
        Turn = turn ?? _previous?.Turn;
        // Read-only only spreads inward: inside a read-only scope, a nested scope stays read-only
        // even when it passes false.
        ReadOnly = readOnly || _previous?.ReadOnly == true;
        Listener = listener ?? _previous?.Listener;
        _current = this;
    }
    public void Dispose() { _current = _previous; }
}

// One conversation's serialized use of one document.
sealed class DocumentTurn : IDisposable {
    /// <summary>
    /// Keyed by runtime serial, so each open document has at most one turn.
    /// </summary>
    static readonly Dictionary<uint, DocumentTurn> Owners = new();
    readonly RhinoDoc _document;
    uint _undo;
    bool _undoAttempted, _closed;
    /// <summary>
    /// True only after EnsureUndo got a nonzero record id and before Dispose has run.
    /// </summary>
    internal bool OwnsUndo => _undo != 0 && !_closed;
    internal string DocumentPath { get; }
    DocumentTurn(RhinoDoc document) {
        _document = document;
        DocumentPath = document.Path;
    }
    internal static DocumentTurn Acquire(RhinoDoc document) {
        if (document == null) throw new InvalidOperationException(
            "DOCUMENT_CLOSED: Open a Rhino document first.");
        if (Owners.ContainsKey(document.RuntimeSerialNumber)) throw new InvalidOperationException(
            "DOCUMENT_BUSY: Another Elnerio turn is using this document. Wait for it to finish or stop it.");
        DocumentTurn turn = new(document);
        Owners.Add(document.RuntimeSerialNumber, turn);
        return turn;
    }
    internal IDisposable Enter() {
        // The serial must still resolve to this same document object, not just to some open
        // document.
        if (_closed || !ReferenceEquals(RhinoDoc.FromRuntimeSerialNumber(_document.RuntimeSerialNumber),
            _document)) throw new InvalidOperationException(
            "DOCUMENT_CLOSED: The original document is no longer open.");
        if (!ReferenceEquals(RhinoDoc.ActiveDoc, _document)) throw new InvalidOperationException(
            "DOCUMENT_CHANGED: Return to the original document before starting another turn.");
        return new BridgeExecution(document: _document, turn: this);
    }
    internal static bool CanWrite(RhinoDoc document, DocumentTurn caller) {
        // True when no turn owns the document or the caller is the owner. A null caller on an
        // owned document gets false.
        return !Owners.TryGetValue(document.RuntimeSerialNumber, out DocumentTurn owner) || ReferenceEquals(owner, caller);
    }
    internal void EnsureUndo() {
        if (_undoAttempted) return;
        // Set before the call so a failed attempt that returns zero is not retried, and OwnsUndo
        // then stays false.
        _undoAttempted = true;
        _undo = _document.BeginUndoRecord("Elnerio AI turn");
    }
    public void Dispose() {
        if (_closed) return;
        _closed = true;
        try {
            // The finally block frees ownership even if EndUndoRecord throws. It removes the entry
            // only when it still belongs to this turn.
            if (_undo != 0 && ReferenceEquals(
                RhinoDoc.FromRuntimeSerialNumber(_document.RuntimeSerialNumber), _document))
                _document.EndUndoRecord(_undo);
        } finally {
            if (Owners.TryGetValue(_document.RuntimeSerialNumber, out DocumentTurn owner)
                && ReferenceEquals(owner, this)) Owners.Remove(_document.RuntimeSerialNumber);
        }
    }
}
