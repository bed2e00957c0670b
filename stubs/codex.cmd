#!/bin/sh
# Stand-in for Codex CLI's `codex app-server` (not the real CLI): reads JSON-RPC lines from stdin,
# answers initialize with an empty result, ignores notifications, and answers account/rateLimits/read
# with the JSON in the file named by CODEX_RATE_LIMITS_FILE (an error when there is no such file).
[ "$1" = "app-server" ] || { echo "codex stand-in: only app-server is supported" >&2; exit 2; }
while IFS= read -r line; do
  id=$(printf '%s' "$line" | sed -n 's/.*"id":\([0-9][0-9]*\).*/\1/p')
  method=$(printf '%s' "$line" | sed -n 's/.*"method":"\([^"]*\)".*/\1/p')
  [ -n "$id" ] || continue
  case "$method" in
    initialize) echo "{\"id\":$id,\"result\":{}}" ;;
    account/rateLimits/read)
      if [ -n "$CODEX_RATE_LIMITS_FILE" ] && [ -f "$CODEX_RATE_LIMITS_FILE" ]; then
        echo "{\"id\":$id,\"result\":$(tr -d '\r\n' < "$CODEX_RATE_LIMITS_FILE")}"
      else
        echo "{\"id\":$id,\"error\":{\"code\":-32000,\"message\":\"rate limits unavailable\"}}"
      fi ;;
    *) echo "{\"id\":$id,\"error\":{\"code\":-32601,\"message\":\"method not found\"}}" ;;
  esac
done
