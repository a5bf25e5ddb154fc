<?xml version="1.0" encoding="utf-8"?>
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:template match="/">
    <SESSION_END_RESPONSE>
      <RETURN_CODE><xsl:value-of select="//PROSIMULADOR/COD_RETURN"/></RETURN_CODE>
      <RETURN_MESSAGE><xsl:value-of select="//PROSIMULADOR/MESSAGE"/></RETURN_MESSAGE>
    </SESSION_END_RESPONSE>
  </xsl:template>
</xsl:stylesheet>
