"""rhino_mcp: the MCP stdio server that Claude Desktop, Claude Code and Codex start to reach Rhino Elnerio's tools."""

__version__ = "1.0.0"
