#!/usr/bin/env bash
# Installs what the service, its stand-ins and its tests need on Debian (run as root).
set -e
export DEBIAN_FRONTEND=noninteractive
apt-get update
apt-get install -y --no-install-recommends texlive-latex-base texlive-latex-recommended \
    texlive-latex-extra texlive-fonts-recommended libgdiplus poppler-utils zbar-tools
# ReportCreationHandler runs "pdflatex.exe" from the folder of PdfSettings.LatexCommand.
printf '#!/bin/sh\nexec pdflatex "$@"\n' > /usr/local/bin/pdflatex.exe
chmod +x /usr/local/bin/pdflatex.exe
cd "$(dirname "$0")/stubs" && npm ci --no-audit --no-fund
