#!/usr/bin/env bash
# Starts the host stand-ins (SMTP, Slack webhook, S3, Azure Blob) on loopback, then the service
# in the foreground at http://127.0.0.1:5000. Ctrl-C stops them all.
set -e
here=$(cd "$(dirname "$0")" && pwd)
data=${TMPDIR:-/tmp}/extensions-core-hosts
mkdir -p "$data/s3" "$data/azure"
trap 'kill $(jobs -p) 2>/dev/null' EXIT
python3 -W ignore -m smtpd -n -c DebuggingServer 127.0.0.1:2525 &
python3 "$here/stubs/slack_webhook.py" 5055 &
node "$here/stubs/s3.js" "$data/s3" 4568 &
"$here/stubs/node_modules/.bin/azurite-blob" --blobHost 127.0.0.1 --blobPort 10000 -l "$data/azure" --skipApiVersionCheck --silent &
cd "$here/src"
# The report handlers hand full template-folder paths to LaTeX, so the folder is given absolute.
FileSettings__TemplateFolder="$here/src/Templates" AWS_ENDPOINT_URL_S3=http://127.0.0.1:4568 \
    dotnet run --urls http://127.0.0.1:5000
